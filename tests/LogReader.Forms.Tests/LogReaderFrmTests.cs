/*
 * Runs the real LogReader.exe to log entries, writes the client log directly, and opens the viewer
 * or technician form in-process to check the state label, grid columns, filtering and comparison
 * states. Each test depends on the constructor's fresh folder, French culture and registry value,
 * and Dispose removes them again. Opened forms are tracked so they are disposed even when an
 * assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LogReader.Util;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogReader.Forms.Tests
{
    /// <summary>
    /// Each test has its own data folder holding Log/historiqueLogClient.csv; DicoPath and the
    /// current directory point at it, as the host program leaves them. The viewer is opened as
    /// MenuPrincipal opens it, behind the licence check.
    /// </summary>
    public class LogReaderFrmTests : IDisposable
    {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Three ten-field lines in date order; the tests read them back by column.
        /// </summary>
        private static readonly string[] Lines =
        {
            "20/10/2026;14:30;LibV;1.0;POSTE1;jdupont;mdurand;Atelier;Connexion;Ouverture",
            "15/11/2026;09:05;LibV;1.0;POSTE1;jdupont;mdurand;Atelier;Devis;Devis 12",
            "05/12/2026;18:00;LibV;1.0;POSTE1;jdupont;mdurand;Atelier;Facture;Facture 7",
        };
        private const string LogReaderKey = @"Software\PRIVIVAN-VALRETRO\Automobile\LogReader";
        /// <summary>
        /// Each test instance gets a fresh folder, so no test sees another's log files.
        /// </summary>
        private readonly string dataDir = Path.Combine(Path.GetTempPath(), "logreader-" + Guid.NewGuid().ToString("N"));
        private readonly List<Form> forms = new List<Form>();

        public LogReaderFrmTests()
        {
            // French culture makes day-first dates parse as written and display in the form the
            // assertions expect.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            Directory.CreateDirectory(Path.Combine(dataDir, "Log"));
            Environment.CurrentDirectory = dataDir;
            // The program starts its host from its own folder; in the test host that is this one.
            Program.autoPath = Path.Combine(BinDir, "Automobile.exe");
            // Only the directory part of this value is used, so the file Dico need not exist.
            SetDicoPath(Path.Combine(dataDir, "Dico"));
        }

        /// <summary>
        /// Mono saves registry changes some seconds later; the program's other processes read them
        /// from disk, so they are flushed at once.
        /// </summary>
        private static void SetDicoPath(string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LogReaderKey))
            {
                key.SetValue("DicoPath", value);
                // Flush writes the value before any LogReader.exe process is started.
                key.Flush();
            }
        }

        public void Dispose()
        {
            forms.ForEach(form => form.Dispose());
            // The test leaves the folder before deleting it.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(dataDir, true);
            // No DicoPath left pointing at the deleted folder: the next start asks the host again.
            Registry.CurrentUser.DeleteSubKeyTree(LogReaderKey, false);
        }

        /// <summary>
        /// Runs LogReader.exe "&lt;line&gt;/endl/" from the data folder, as its users log an entry.
        /// </summary>
        private void LogEntry(string line)
        {
            // The whole line plus /endl/ is passed as one quoted argument, so any spaces stay
            // inside it.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(BinDir, "LogReader.exe"), "\"" + line + "/endl/\"");
            start.WorkingDirectory = dataDir;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // A non-zero exit code fails the test at once.
                Assert.Equal(0, process.ExitCode);
            }
        }

        private void WriteClientLog(IEnumerable<string> lines)
        {
            // Every line ends with a newline, the last one included.
            File.WriteAllText(Path.Combine(dataDir, "Log", "historiqueLogClient.csv"), string.Join("\n", lines) + "\n");
        }

        private LogReaderFrm Open(bool isTech)
        {
            LogReaderFrm frm = new LogReaderFrm(isTech);
            // The form is tracked for Dispose even if the test fails later.
            forms.Add(frm);
            frm.Show();
            return frm;
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches nested controls and fails unless exactly one control has that name.
            return (T)parent.Controls.Find(name, true).Single();
        }

        private static string[] Column(DataGridView grid, string header)
        {
            // Reads one column's values in row order, addressed by header name.
            return grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[header].Value.ToString()).ToArray();
        }

        /// <summary>
        /// Closes the "Fichier log" message that a missing file brings up, as its user would.
        /// </summary>
        private static System.Windows.Forms.Timer CloseFileMessages()
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            // On each tick, while the test thread waits inside the message, every open form titled
            // Fichier log is closed.
            timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().Where(form => form.Text == "Fichier log").ToList().ForEach(form => form.Close());
            timer.Start();
            return timer;
        }

        [Fact]
        public void LoggedEntries_MakeTheTechnicianViewSayEqual()
        {
            // As before the host has ever run: no DicoPath, so the program asks Automobile.exe.
            Registry.CurrentUser.DeleteSubKeyTree(LogReaderKey, false);
            foreach (string line in Lines)
            {
                LogEntry(line);
            }
            // Logging through the program creates the encrypted technician copy.
            Assert.True(File.Exists(Path.Combine(dataDir, CryptoClass.pathLogTech)));
            // The client log receives the same three lines, so the two logs agree.
            WriteClientLog(Lines);

            Assert.Equal("Etat des logs : égaux!", Find<Label>(Open(true), "lblEtatLogs").Text);
        }

        [Fact]
        public void TechnicianView_SaysNotEqual_WhenAnEntryIsMissingFromTheCopy()
        {
            // Only the first line reaches the copy, while the client log holds all three.
            LogEntry(Lines[0]);
            WriteClientLog(Lines);

            Assert.Equal("Etat des logs : ils sont pas égaux!", Find<Label>(Open(true), "lblEtatLogs").Text);
        }

        [Fact]
        public void TechnicianView_SaysALogIsMissing_AndTheMenuComparesWithNothing()
        {
            // The timer is disposed when the block ends, so it cannot close messages in later
            // tests.
            using (CloseFileMessages())
            {
                WriteClientLog(Lines);
                LogReaderFrm frm = Open(true);
                Assert.Equal("Etat des logs : problème pour trouver un log.", Find<Label>(frm, "lblEtatLogs").Text);
                Find<Button>(frm, "btnTech").PerformClick();
                // The click creates the technician form, so it is found among the open forms.
                TechniqueFrm tech = Application.OpenForms.OfType<TechniqueFrm>().Single();
                forms.Add(tech);
                // With no copy file the copy counts as empty, so all three client entries are
                // client-only.
                Assert.Equal(Enumerable.Repeat("Seulement dans le log client", 3), Column(Find<DataGridView>(tech, "gridCompare"), "Etat"));

                LogEntry(Lines[0]);
                // Now the copy exists but the client file is gone; the label reports the same
                // problem and the grid has no rows.
                File.Delete(Path.Combine(dataDir, "Log", "historiqueLogClient.csv"));
                frm = Open(true);
                Assert.Equal("Etat des logs : problème pour trouver un log.", Find<Label>(frm, "lblEtatLogs").Text);
                Assert.Equal(0, Find<DataGridView>(frm, "gridLog").Rows.Count);
            }
        }

        [Fact]
        public void Viewer_ShowsTenFieldLinesUnderTheirHeaders()
        {
            // The four-field line must be skipped, leaving three rows.
            WriteClientLog(Lines.Concat(new[] { "21/10/2026;10:00;trop;courte" }));
            LogReaderFrm frm = Open(false);

            DataGridView grid = Find<DataGridView>(frm, "gridLog");
            Assert.Equal(new[] { "Date", "Libellé Version du logiciel", "Version du logiciel", "Nom du Poste", "Nom Windows", "Nom MéCa", "Zone d'application de l'évenement", "Action", "Détails de l'Action" },
                grid.Columns.Cast<DataGridViewColumn>().Select(column => column.HeaderText));
            Assert.Equal(new[] { "20/10/2026  14:30", "15/11/2026  09:05", "05/12/2026  18:00" }, Column(grid, "Date"));
            Assert.Equal("jdupont", Column(grid, "Nom Windows")[0]);
            Assert.Equal("mdurand", Column(grid, "Nom MéCa")[0]);
            // Without technician mode the technician button is not on the form.
            Assert.Empty(frm.Controls.Find("btnTech", true));
        }

        [Fact]
        public void Search_KeepsRowsWhoseColumnHoldsTheText()
        {
            WriteClientLog(Lines);
            LogReaderFrm frm = Open(false);

            Find<ComboBox>(frm, "cbCrit").SelectedItem = "Action";
            // Filtering follows the text change without any button press.
            Find<TextBox>(frm, "tbSearch").Text = "Devis";

            Assert.Equal(new[] { "Devis" }, Column(Find<DataGridView>(frm, "gridLog"), "Action"));
        }

        [Fact]
        public void DateRange_KeepsRowsBetweenTheDates()
        {
            WriteClientLog(Lines);
            LogReaderFrm frm = Open(false);

            Find<DateTimePicker>(frm, "dtDe").Value = new DateTime(2026, 11, 1);
            Find<DateTimePicker>(frm, "dtAu").Value = new DateTime(2026, 12, 31);
            // Applying the range drops the first entry, which falls before it.
            Find<Button>(frm, "btnTriDate").PerformClick();

            Assert.Equal(new[] { "Devis", "Facture" }, Column(Find<DataGridView>(frm, "gridLog"), "Action"));
        }

        [Fact]
        public void TechnicianMenu_ShowsTheStateOfEachEntry_ThenGoesBack()
        {
            foreach (string line in Lines)
            {
                LogEntry(line);
            }
            // The client keeps the first entry, changes the details of the second and adds a new
            // one; the copy's third entry is missing from it.
            WriteClientLog(new[]
            {
                Lines[0],
                "15/11/2026;09:05;LibV;1.0;POSTE1;jdupont;mdurand;Atelier;Devis;Devis 13",
                "01/12/2026;08:00;LibV;1.0;POSTE1;jdupont;mdurand;Atelier;Connexion;Ouverture",
            });
            LogReaderFrm frm = Open(true);

            Find<Button>(frm, "btnTech").PerformClick();
            TechniqueFrm tech = Application.OpenForms.OfType<TechniqueFrm>().Single();
            forms.Add(tech);
            // Opening the technician menu hides the viewer.
            Assert.False(frm.Visible);
            DataGridView grid = Find<DataGridView>(tech, "gridCompare");
            Assert.Equal(new[] { "20/10/2026  14:30", "15/11/2026  09:05", "01/12/2026  08:00", "05/12/2026  18:00" }, Column(grid, "Date"));
            Assert.Equal(new[] { "Identique", "Modifiée", "Seulement dans le log client", "Seulement dans la copie technicien" }, Column(grid, "Etat"));

            // Going back disposes the technician form and makes the viewer visible again.
            Find<Button>(tech, "btnRetour").PerformClick();
            Assert.True(tech.IsDisposed);
            Assert.True(frm.Visible);
        }

        [Fact]
        public void PasswordCheck_RefusesWithoutALicence()
        {
            // On first use without a licence the password is refused with 0.
            Assert.Equal(0, CryptoClass.checkMDP("1234", true));
        }
    }
}
