// Stand-in for the Hardcodet.Wpf.TaskbarNotification library, which is not served here. It keeps
// the name the ServiceHost tray code uses and hands the work on to H.NotifyIcon.Wpf's TaskbarIcon.
namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>
    /// An icon built in code is not part of a visual tree, so the tray entry is created when its
    /// icon is first set, without H.NotifyIcon's efficiency mode.
    /// </summary>
    public new System.Drawing.Icon? Icon
    {
        get => base.Icon;
        set
        {
            base.Icon = value;
            if (!IsCreated)
                ForceCreate(enablesEfficiencyMode: false);
        }
    }
}
