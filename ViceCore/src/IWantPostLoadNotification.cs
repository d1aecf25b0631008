/*
 * Opt-in interfaces, each with one parameterless callback for after setup, after creation or after
 * load.
 */
namespace Vice.Core
{
	public interface IWantPostSetupNotification
	{
        void PostSetup();
	}
    public interface IWantPostNewNotification
    {
        void PostNew();
    }
    public interface IWantPostLoadNotification
    {
        void PostLoad();
    }
}
