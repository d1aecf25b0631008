namespace Vice.Core
{
    public interface IDynamicWindowViewModel
    {
        /// <summary>
        /// Write-only: the window type is pushed in by the host.
        /// </summary>
        DynamicWindowType WindowType { set; }
    }

}
