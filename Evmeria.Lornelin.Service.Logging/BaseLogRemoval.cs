/*
 * Abstract base for removers that delete a log, holding its name, machine and source.
 */
namespace Evmeria.Lornelin.Service.Logging
{
    public abstract class BaseLogRemoval
    {
        protected string logName = string.Empty;
        protected string machine = string.Empty;
        protected string src = string.Empty;

        public abstract void Remove();
    }
}
