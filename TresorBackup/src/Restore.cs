/*
 * Shows the saved backup states of every configured storage location and restores a chosen one
 * into a new folder on the desktop. Snapshots are listed on a background thread, and the results
 * are handed to the UI thread, which builds one radio card per snapshot. Checking a card sets the
 * selected snapshot and enables the restore button. DoRestore confirms the target with the user,
 * runs the restore on another thread and reports the result in the footer. DarkColors and
 * DarkRenderer give WinForms drop-down menus a dark look.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WpfRadio = System.Windows.Controls.RadioButton;
using WpfButton = System.Windows.Controls.Button;

namespace TresorBackup
{
    class RestoreWindow : TresorWindow
    {
        /// <summary>
        /// Password passed to every Restic call, both for listing snapshots and for restoring.
        /// </summary>
        readonly string pw;
        readonly StackPanel list = new StackPanel();
        readonly TextBlock status = UI.T("", 13, "Dim");
        WpfButton restore;
        /// <summary>
        /// Stays null until a snapshot card is checked, and DoRestore returns early while it is
        /// null.
        /// </summary>
        Snap selected;

        public RestoreWindow(string pw) : base("Sicherungen", 540)
        {
            this.pw = pw;
            // Placeholder busy bar and text, removed by Fill once results arrive.
            list.Children.Add(UI.M(UI.BusyBar(), 0, 8, 0, 10));
            list.Children.Add(UI.Dim("Lade Sicherungen …"));

            restore = UI.Btn("Wiederherstellen", primary: true);
            restore.IsEnabled = false;
            restore.MinWidth = 150;
            restore.Click += delegate { DoRestore(); };
            var close = UI.Btn("Schließen", false);
            close.Margin = new Thickness(0, 0, 8, 0);
            close.Click += delegate { Close(); };
            var buttons = UI.H(close, restore);
            var footDock = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            footDock.Children.Add(buttons);
            status.VerticalAlignment = VerticalAlignment.Center;
            status.MaxWidth = 260;
            status.TextWrapping = TextWrapping.Wrap;
            footDock.Children.Add(status);

            Body.Content = UI.V(
                UI.T("Gesicherte Stände", 20, "Tx", bold: true),
                UI.M(UI.T("Wiederhergestellt wird in einen neuen Ordner auf dem Desktop. " +
                    "Dein Wissensordner bleibt unverändert.", 14, "Dim"), 0, 4, 0, 14),
                UI.M(new Border { Height = 330, Child = UI.Scroll(list) }, 0, 0, 0, 0),
                UI.Footer(footDock));

            // Loading starts only after the window is shown, so the busy placeholder is visible
            // during the slow listing.
            Loaded += delegate { Load(); };
        }

        void Load()
        {
            // ToList makes a separate list on the UI thread, so the worker thread iterates its own
            // list rather than Cfg.E.Ablagen.
            var targets = Cfg.E.Ablagen.ToList();
            new Thread(() =>
            {
                // Each tuple is location, snapshot list, error text: a null list means the error
                // text is shown instead.
                var res = new List<Tuple<Ablage, List<Snap>, string>>();
                foreach (var a in targets)
                {
                    if (!a.Angeschlossen()) { res.Add(Tuple.Create(a, (List<Snap>)null, "nicht angesteckt")); continue; }
                    try { res.Add(Tuple.Create(a, Restic.Snapshots(a, pw), (string)null)); }
                    catch (Exception e) { res.Add(Tuple.Create(a, (List<Snap>)null, e.Message)); }
                }
                // Controls may only be changed on the dispatcher thread, so the collected results
                // are posted back for Fill.
                Dispatcher.BeginInvoke(new Action(() => Fill(res)));
            }) { IsBackground = true }.Start();
        }

        void Fill(List<Tuple<Ablage, List<Snap>, string>> res)
        {
            list.Children.Clear();
            foreach (var r in res)
            {
                list.Children.Add(UI.Section(r.Item1.Name));
                if (r.Item2 == null)
                {
                    list.Children.Add(UI.Panel(UI.Row(UI.Icon("warn", 18, UI.B("Amb")),
                        UI.T(r.Item3, 13, "Dim"), null)));
                    continue;
                }
                // An empty list means the location was read successfully but holds no snapshot,
                // unlike a null list, which means an error.
                if (r.Item2.Count == 0) { list.Children.Add(UI.Panel(UI.Dim("Noch keine Sicherung."))); continue; }
                foreach (var snap in r.Item2)
                {
                    // All cards share one GroupName, so only one snapshot can be checked across
                    // every location section.
                    var row = new WpfRadio { Style = UI.S("Card"), GroupName = "snap" };
                    row.Content = UI.Row(UI.Icon("clock", 20, UI.B("Acc")),
                        UI.T(snap.Time.ToString("dddd, dd.MM.yyyy   HH:mm", Cfg.De), 14, "Tx", bold: true),
                        UI.Mono(snap.Id.Substring(0, 8), 12, "Faint"));
                    row.Checked += delegate { selected = snap; restore.IsEnabled = true; };
                    list.Children.Add(row);
                }
            }
        }

        void DoRestore()
        {
            if (selected == null) return;
            // Copies the selection so a different card checked during the dialog or the restore
            // doesn't change what is restored.
            var s = selected;
            // A snapshot from 14:05 gives a folder ending in "14-05"; hyphens are used because
            // colons aren't allowed in Windows folder names.
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "Tresor-Wiederherstellung " + s.Time.ToString("yyyy-MM-dd HH-mm"));
            if (!Dlg.Ask(this, "Wiederherstellen", "Stand vom " + s.Time.ToString("dd.MM.yyyy HH:mm")
                    + " (" + s.RepoName + ") wiederherstellen nach:\n\n" + target, "Wiederherstellen", "Abbrechen")) return;
            // Finds the storage location by the RepoName recorded on the snapshot.
            var repo = Cfg.E.Ablagen.First(r => r.Name == s.RepoName);
            var src = Cfg.E.VaultPosix();
            Busy = true; restore.IsEnabled = false;
            status.Foreground = UI.B("Dim"); status.Text = "Stelle wieder her …";
            new Thread(() =>
            {
                Restic.Result r;
                // Exceptions are turned into a Result with Code -1, so they go through the same
                // logging and error display as a failed restore.
                try { r = Restic.Run(repo, pw, "restore", s.Id + ":" + src, "--target", target); }
                catch (Exception e) { r = new Restic.Result { Code = -1, Out = "", Err = e.Message }; }
                Log.W("Wiederherstellung " + s.Id + " (" + repo.Name + ") -> " + target + ": "
                    + (r.Code == 0 ? "OK" : Restic.Short(r)));
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // The button is enabled again after success and after failure, so another
                    // restore can be started.
                    Busy = false; restore.IsEnabled = true;
                    if (r.Code == 0)
                    {
                        status.Foreground = UI.B("Acc"); status.Text = "Fertig – Ordner auf dem Desktop.";
                        // The path is quoted because the folder name contains spaces.
                        Process.Start("explorer.exe", "\"" + target + "\"");
                    }
                    else { status.Foreground = UI.B("Red"); status.Text = "Fehler: " + Restic.Short(r); }
                }));
            }) { IsBackground = true }.Start();
        }
    }

    // Menue-Aufklappfenster: dunkles Theme.
    class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// Bg is used for the drop-down background, the image margin and the light separator line,
        /// so the margin blends into the menu.
        /// </summary>
        static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(24, 27, 30);
        /// <summary>
        /// Hi is the shared background for hovered, pressed and checked items.
        /// </summary>
        static readonly System.Drawing.Color Hi = System.Drawing.Color.FromArgb(20, 58, 42);
        static readonly System.Drawing.Color Bd = System.Drawing.Color.FromArgb(58, 63, 67);
        public override System.Drawing.Color ToolStripDropDownBackground { get { return Bg; } }
        public override System.Drawing.Color ImageMarginGradientBegin { get { return Bg; } }
        public override System.Drawing.Color ImageMarginGradientMiddle { get { return Bg; } }
        public override System.Drawing.Color ImageMarginGradientEnd { get { return Bg; } }
        public override System.Drawing.Color MenuBorder { get { return Bd; } }
        public override System.Drawing.Color MenuItemBorder { get { return System.Drawing.Color.FromArgb(0, 0x96, 0x55); } }
        public override System.Drawing.Color MenuItemSelected { get { return Hi; } }
        public override System.Drawing.Color MenuItemSelectedGradientBegin { get { return Hi; } }
        public override System.Drawing.Color MenuItemSelectedGradientEnd { get { return Hi; } }
        public override System.Drawing.Color MenuItemPressedGradientBegin { get { return Hi; } }
        public override System.Drawing.Color MenuItemPressedGradientEnd { get { return Hi; } }
        public override System.Drawing.Color SeparatorDark { get { return Bd; } }
        public override System.Drawing.Color SeparatorLight { get { return Bg; } }
        public override System.Drawing.Color CheckBackground { get { return Hi; } }
        public override System.Drawing.Color CheckSelectedBackground { get { return Hi; } }
    }

    class DarkRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Rounded edges are turned off so the menu border is drawn as a plain rectangle.
        /// </summary>
        public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Enabled items get light text and disabled ones a dimmer grey-green, both readable on
            // the dark background.
            e.TextColor = e.Item.Enabled
                ? System.Drawing.Color.FromArgb(230, 239, 233)
                : System.Drawing.Color.FromArgb(150, 162, 155);
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // The submenu arrow gets a light colour so it stays visible on the dark background.
            e.ArrowColor = System.Drawing.Color.FromArgb(200, 210, 204);
            base.OnRenderArrow(e);
        }
    }
}
