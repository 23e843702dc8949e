/*
 * Abstract base class for a control source: it holds a name and numeric id set once by the
 * constructor, plus a Source string that can be changed at any time.
 */
namespace Evmeria.Lornelin.Service.Control
{
    public abstract class Controller
    {
        /// <summary>
        /// Each subclass must define its own start behaviour.
        /// </summary>
        public abstract void StartController();

        private int sourceID = -1;
        public int sourceIdentifier { get { return sourceID; } }

        private string sourceName = string.Empty;
        public string Name { get { return sourceName; } }

        /// <summary>
        /// Stays empty until something assigns it through Source.
        /// </summary>
        private string source = string.Empty;
        
        public Controller(string controlSourceName, int controlSourceID)
        {
            sourceName = controlSourceName;
            sourceID = controlSourceID;
        }

        public string Source { get { return source; } set { source = value; } }
    }
}
