/*
 * net48 stand-ins for the newer Windows Forms members the program's files call.
 */
namespace System.Windows.Forms
{
    public static class FormsCompatExtensions
    {
        extension(FolderBrowserDialog dialog)
        {
            /// <summary>net48 always shows the description inside the dialog.</summary>
            public bool UseDescriptionForTitle { get => true; set { } }
            public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        }
    }
}

namespace TalreRia
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
