using System;
using System.Windows;
using System.Windows.Interop;

namespace TresorBackup
{
    /// <summary>Kleine Meldungen und Rückfragen in der Tresor-Optik.</summary>
    internal class Dlg : TresorWindow
    {
        bool ja;

        Dlg(Window owner, string title, string text, string yes, string no, bool danger) : base(title, 420)
        {
            if (owner != null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            var txt = UI.T(text, 14, "Tx");
            txt.TextWrapping = TextWrapping.Wrap;
            var ok = UI.Btn(yes, true);
            ok.IsDefault = true;
            ok.MinWidth = 110;
            if (danger) ok.Background = UI.B("Red");
            ok.Click += (s, e) => { ja = true; Close(); };
            var buttons = UI.H(ok);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            if (no != null)
            {
                // Escape, the close button and this button all leave ja false.
                var nein = UI.Btn(no);
                nein.Margin = new Thickness(0, 0, 8, 0);
                nein.Click += (s, e) => Close();
                buttons.Children.Insert(0, nein);
            }
            Body.Content = UI.V(UI.M(txt, 0, 4, 0, 0), UI.Footer(buttons));
        }

        public static void Info(Window owner, string title, string text)
        {
            new Dlg(owner, title, text, "OK", null, false).ShowDialog();
        }

        /// <summary>True nur für den Ja-Knopf; danger färbt ihn rot.</summary>
        public static bool Ask(Window owner, string title, string text, string yes, string no, bool danger = false)
        {
            var d = new Dlg(owner, title, text, yes, no, danger);
            d.ShowDialog();
            return d.ja;
        }
    }

    /// <summary>Ordnerauswahl von Windows, als Dialog über dem WPF-Fenster.</summary>
    internal static class FolderPicker
    {
        /// <summary>Der gewählte Ordner, oder null bei Abbrechen.</summary>
        public static string Pick(Window owner, string title, string start)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog { Description = title, SelectedPath = start ?? "", ShowNewFolderButton = true })
                return d.ShowDialog(new Besitzer(owner)) == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
        }

        // Hands the WPF window's handle to Windows Forms as the dialog's owner.
        class Besitzer : System.Windows.Forms.IWin32Window
        {
            public Besitzer(Window w) { Handle = new WindowInteropHelper(w).Handle; }
            public IntPtr Handle { get; }
        }
    }
}
