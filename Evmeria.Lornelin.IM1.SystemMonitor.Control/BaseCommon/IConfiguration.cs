namespace Evmeria.Lornelin.IM1.BaseCommon
{
    /// <summary>
    /// Marks a controller's configuration. No member is read through this type.
    /// </summary>
    public interface IConfiguration
    {
    }
}
