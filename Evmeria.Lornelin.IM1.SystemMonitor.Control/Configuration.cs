/*
 * Holds the monitor's settings as plain properties over private fields, with no validation. Every
 * setting except IsCurrent and SourceID is kept as a string and parsed only where the controller
 * uses it. One set of public properties satisfies both IConfiguration interfaces the class
 * implements. The controller fills it from database rows and from the configuration service, and
 * serialises the whole object to compare it with the service. A null setting means it is not
 * configured.
 */
using Evmeria.Lornelin.IM1.SystemMonitor.Common;
using Evmeria.Lornelin.IM1.BaseCommon;

namespace Evmeria.Lornelin.IM1.SystemMonitor.Control
{
    public class Configuration : Evmeria.Lornelin.IM1.SystemMonitor.Common.IConfiguration, Evmeria.Lornelin.IM1.BaseCommon.IConfiguration
    {
        #region IConfiguration implementations

        public bool IsCurrent { get{ return isCurrent;} set{ isCurrent=value;}}

        public int SourceID{ get{return sourceid;} set{sourceid=value;}}

        public string Drive { get{return targetDrive;} set{targetDrive = value;}}

        public string AcceptableFreeSpacePercentage { get{return freeSpaceThreshold;} set{freeSpaceThreshold=value;}}

        public string RunInHour { get{return runInHour;} set{runInHour = value;}}
        #endregion
        #region IConfiguration members


        public string Directory
        {
            get{return directory;}
            set{directory = value;}
        }

        #endregion
        #region IConfiguration Members


        public string URLToIPPage
        {
            get
            {
                return uRLToIPPage;
            }
            set
            {
                uRLToIPPage = value;
            }
        }

        #endregion

        #region IConfiguration Members


        public string SFTPTestIPAddress
        {
            get
            {
                return sFTPTestIPAddress;
            }
            set
            {
                sFTPTestIPAddress = value;
            }
        }

        #endregion

        #region IConfiguration Members


        public string SFTPTestPort
        {
            get
            {
                return sFTPTestPort;
            }
            set
            {
                sFTPTestPort = value;
            }
        }

        #endregion

        #region Constructors
        public Configuration()
        { }
        #endregion
        #region Members
        /// <summary>
        /// Defaults to true, so a freshly built object counts as current until a database row or
        /// the configuration service reports otherwise.
        /// </summary>
        private bool isCurrent = true;
        /// <summary>
        /// -1 marks a source ID that was never set; the controller has no configuration key that
        /// assigns it.
        /// </summary>
        private int sourceid = -1;
        /// <summary>
        /// Null means not configured; the controller checks for null before it uses Drive,
        /// Directory and SFTPTestIPAddress.
        /// </summary>
        private string targetDrive = null;
        private string freeSpaceThreshold = null;
        private string runInHour = null;
        private string directory = null;
        private string uRLToIPPage = null;
        private string sFTPTestIPAddress = null;
        private string sFTPTestPort = null;
        #endregion
    }
}
