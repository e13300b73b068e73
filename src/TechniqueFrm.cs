/*
 * Builds a comparison grid from two copies of one log. The client file is read as ISO-8859-1 text
 * and the technician copy is decrypted with CryptoClass; ReadLogs parses both and Compare matches
 * them. The merged list, ordered by date and time, fills a DataTable whose first column is the
 * state text. The grid is filled in the constructor, and closing the form shows the viewer again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LogReader.Util;
using Microsoft.Win32;

namespace LogReader
{
    /// <summary>
    /// Technician screen: compares the client log with the decrypted technician's copy entry by
    /// entry and shows each entry with its state. Going back, or closing it, shows the viewer again.
    /// </summary>
    public class TechniqueFrm : Form
    {
        private LogReaderFrm logReaderFrm;

        private DataGridView gridCompare;
        private Button btnRetour;

        public TechniqueFrm(LogReaderFrm logReaderFrm)
        {
            this.logReaderFrm = logReaderFrm;
            InitializeComponent();
            PopulateGrid();
        }

        /// <summary>
        /// Reads the ten ';'-separated fields of each line as LogReaderFrm.PopulateGrid does: field 5
        /// is the Windows user and field 6 the MeCa user. Other lines are skipped.
        /// </summary>
        private static List<Log> ReadLogs(TextReader reader)
        {
            List<Log> logs = new List<Log>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] fields = line.Split(';');
                // Only lines of exactly ten fields are kept, so a short line, or one with an extra
                // ';', is dropped.
                if (fields.Length == 10)
                {
                    logs.Add(new Log(fields[0], fields[1], fields[2], fields[3], fields[4], fields[6], fields[5], fields[7], fields[8], fields[9]));
                }
            }
            // The reader is closed here, including a file stream the caller opened.
            reader.Close();
            return logs;
        }

        /// <summary>
        /// Each client entry takes the first equal entry of the copy (Same), else the first one it is
        /// modified from (Modifie), else it is only in the client log (Added). What is left of the copy
        /// is only there (Deleted).
        /// </summary>
        private static List<Log> Compare(List<Log> logsClient, List<Log> logsTech)
        {
            // Matching works on a copy so each technician entry is used at most once. Removing an
            // entry after its match lets duplicate client entries pair with separate copies.
            List<Log> restTech = new List<Log>(logsTech);
            foreach (Log log in logsClient)
            {
                int i = restTech.FindIndex(tech => log.Equals(tech));
                // The state starts as Same and is overwritten if the exact search fails, so an
                // entry that only passes IsModified ends as Modifie.
                log.state = State.Same;
                if (i == -1)
                {
                    i = restTech.FindIndex(tech => log.IsModified(tech));
                    log.state = State.Modifie;
                }
                if (i == -1)
                {
                    log.state = State.Added;
                }
                else
                {
                    restTech.RemoveAt(i);
                }
            }
            foreach (Log log in restTech)
            {
                log.state = State.Deleted;
            }
            // Unmatched copy entries are appended and everything is sorted by DateHeure; OrderBy
            // is stable, so at equal times client entries come first. For example, client entries
            // A, B changed and C new, against copy entries A, B and D, give Same, Modifie, Added
            // and Deleted.
            return logsClient.Concat(restTech).OrderBy(log => log.DateHeure).ToList();
        }

        private static string StateText(State state)
        {
            switch (state)
            {
                case State.Same:
                    return "Identique";
                case State.Modifie:
                    return "Modifiée";
                case State.Added:
                    return "Seulement dans le log client";
                case State.Deleted:
                    return "Seulement dans la copie technicien";
                default:
                    // An unlisted state shows an empty cell.
                    return "";
            }
        }

        private void PopulateGrid()
        {
            string path = Registry.GetValue(Program.registryPath, "DicoPath", "").ToString();
            // The logs are looked up in the directory of DicoPath, not at the path itself.
            path = Path.GetDirectoryName(path);
            string clientPath = path + "\\" + Program.logClientPath;
            string techPath = path + "\\" + CryptoClass.pathLogTech;
            // A missing log, which the viewer has already reported, is compared as empty.
            List<Log> logsClient = ReadLogs(File.Exists(clientPath) ? new StreamReader(clientPath, Encoding.GetEncoding("iso-8859-1")) : new StreamReader(Stream.Null));
            // The copy is decrypted whole into a string, and a StringReader splits it into lines.
            List<Log> logsTech = ReadLogs(new StringReader(File.Exists(techPath) ? CryptoClass.DecryptLog(CryptoClass.keyLogTech, CryptoClass.ivLogTech, techPath) : ""));

            DataTable dt = new DataTable();
            foreach (string header in new string[] { "Etat", "Date", "Libellé Version du logiciel", "Version du logiciel", "Nom du Poste", "Nom Windows", "Nom MéCa", "Zone d'application de l'évenement", "Action", "Détails de l'Action" })
            {
                dt.Columns.Add(header, typeof(string));
            }
            foreach (Log log in Compare(logsClient, logsTech))
            {
                // The Date column joins the short date and the short time with two spaces, both in
                // the current culture.
                dt.Rows.Add(StateText(log.state),
                    log.DateHeure.ToShortDateString() + "  " + log.DateHeure.ToShortTimeString(),
                    log.LibVersion,
                    log.Version,
                    log.NomMachine,
                    log.NomUtilisateurWindows,
                    log.NomUtilisateurMeCa,
                    log.ZoneApplication,
                    log.Action,
                    log.DetailsAction);
            }
            gridCompare.DataSource = dt;
        }

        private void TechniqueFrm_Shown(object sender, EventArgs e)
        {
            // Columns are sized once the form is shown, after the grid has its rows.
            gridCompare.AutoResizeColumns();
        }

        private void btnRetour_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void TechniqueFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // This runs for Retour and for any other close, so the viewer returns either way.
            logReaderFrm.Show();
        }

        private void InitializeComponent()
        {
            this.gridCompare = new DataGridView();
            this.btnRetour = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.gridCompare)).BeginInit();
            this.SuspendLayout();

            this.gridCompare.AllowUserToAddRows = false;
            this.gridCompare.AllowUserToDeleteRows = false;
            this.gridCompare.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gridCompare.BackgroundColor = SystemColors.ControlLightLight;
            this.gridCompare.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.gridCompare.Location = new Point(12, 41);
            this.gridCompare.Name = "gridCompare";
            this.gridCompare.RowHeadersWidth = 15;
            this.gridCompare.Size = new Size(1136, 526);
            this.gridCompare.TabIndex = 0;

            this.btnRetour.Location = new Point(12, 12);
            this.btnRetour.Name = "btnRetour";
            this.btnRetour.Size = new Size(114, 23);
            this.btnRetour.TabIndex = 1;
            this.btnRetour.Text = "Retour";
            this.btnRetour.UseVisualStyleBackColor = true;
            this.btnRetour.Click += new EventHandler(this.btnRetour_Click);

            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1160, 579);
            this.Controls.Add(this.btnRetour);
            this.Controls.Add(this.gridCompare);
            this.Name = "TechniqueFrm";
            this.Text = "Menu Technicien : comparaison des logs";
            this.WindowState = FormWindowState.Maximized;
            this.FormClosed += new FormClosedEventHandler(this.TechniqueFrm_FormClosed);
            this.Shown += new EventHandler(this.TechniqueFrm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.gridCompare)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
