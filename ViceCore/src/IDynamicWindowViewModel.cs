namespace Vice.Core
{
    /// <summary>
    /// The kind of window a dynamic window view model is shown in.
    /// </summary>
    public enum DynamicWindowType
    {
    }

    public interface IDynamicWindowViewModel
    {
        /// <summary>
        /// Write-only: the window type is pushed in by the host.
        /// </summary>
        DynamicWindowType WindowType { set; }
    }

}
