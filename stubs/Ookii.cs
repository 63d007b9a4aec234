// Stand-in for Ookii.Dialogs.Wpf: the two file dialogs the plug-in's options open. No window is shown:
// ShowDialog answers with the path a caller set beforehand (null when none was set).
namespace Ookii.Dialogs.Wpf {
    public partial class VistaOpenFileDialog {
        public static string NextAnswer { get; set; }
        public string Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }
        public string InitialDirectory { get; set; }
        public bool CheckFileExists { get; set; }
        public bool Multiselect { get; set; }

        public bool? ShowDialog() {
            if (NextAnswer == null) {
                return false;
            }
            FileName = NextAnswer;
            NextAnswer = null;
            return true;
        }
    }

    public partial class VistaFolderBrowserDialog {
        public static string NextAnswer { get; set; }
        public string Description { get; set; }
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; }
        public bool ShowNewFolderButton { get; set; }

        public bool? ShowDialog() {
            if (NextAnswer == null) {
                return false;
            }
            SelectedPath = NextAnswer;
            NextAnswer = null;
            return true;
        }
    }
}
