/*
 * Main window that reads the client log from the folder of the registry's DicoPath value. It turns
 * each ten-field semicolon line into a Log and then into a string row of a DataTable bound to the
 * grid. The text search and the date range both set the RowFilter of that table's DefaultView, and
 * the export writes this filtered view to CSV. In technician mode, Reload first compares the
 * client log with the decrypted technician log by MD5 and shows the result in lblEtatLogs.
 * Otherwise that label and the technician button are disposed. Closing this form exits the
 * application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using LogReader.Util;
using Microsoft.Win32;

namespace LogReader
{
    public class LogReaderFrm : Form
    {
        /// <summary>
        /// Fixed by the constructor; it decides whether the technician controls stay and whether
        /// Reload runs CheckLogs.
        /// </summary>
        bool isTech;

        private IContainer components;
        private DataGridView gridLog;
        private Button btnTech;
        private TextBox tbSearch;
        private ComboBox cbCrit;
        private Label label1;
        private Label label2;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn libVerLogiciel;
        private DataGridViewTextBoxColumn NumVersion;
        private DataGridViewTextBoxColumn NomPoste;
        private DataGridViewTextBoxColumn NomUtilWin;
        private DataGridViewTextBoxColumn NomUtilisateur;
        private DataGridViewTextBoxColumn ZonAppli;
        private DataGridViewTextBoxColumn Action;
        private DataGridViewTextBoxColumn DetailAction;
        private Label lblEtatLogs;
        private Button btnReload;
        private Label label3;
        private Label label4;
        private DateTimePicker dtDe;
        private DateTimePicker dtAu;
        private Button btnTriDate;
        private Button btnExport;
        private FolderBrowserDialog exportDialog;

        public LogReaderFrm(bool isTech)
        {
            this.isTech = isTech;
            this.WindowState = FormWindowState.Maximized;
            InitializeComponent();
            //Set DoubleBuffered property to speed up the display
            Type dgvType = this.gridLog.GetType();
            // DoubleBuffered is a protected Control property, so it can only be set from outside
            // the grid through reflection with the NonPublic flag.
            PropertyInfo pi = dgvType.GetProperty("DoubleBuffered",
                                    BindingFlags.Instance | BindingFlags.NonPublic);
            pi.SetValue(gridLog, true, null);

            // Reload only touches lblEtatLogs when isTech is true, so the disposed label is not
            // used afterward.
            if (!isTech)
            {
                btnTech.Dispose();
                lblEtatLogs.Dispose();
            }
            // The filter range defaults to the current month, with both bounds at midnight. In a
            // 30-day month, dtDe gets the 1st and dtAu the 30th.
            dtDe.Value = dtAu.Value = DateTime.Now;
            dtDe.Value = new DateTime(dtDe.Value.Year, dtDe.Value.Month, 1);
            dtAu.Value = new DateTime(dtDe.Value.Year, dtDe.Value.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month));
            Reload();
        }

        /// <summary>
        /// The steps are splash shown, optional technician check, splash closed, grid rebuilt, then
        /// the criteria list filled from the rebuilt columns.
        /// </summary>
        private void Reload()
        {
            LoadingScreen ldSc = new LoadingScreen();
            ldSc.Show();

            if (isTech)
            {
                Program.GenerateDicoPath();
                // Registry.GetValue returns the "" default when the value is missing, but null
                // when the key itself does not exist. In that case ToString throws.
                string path = Registry.GetValue(Program.registryPath, "DicoPath", "").ToString();
                path = Path.GetDirectoryName(path);
                // CheckLogs only returns 0, -1 or -2, so every result sets the label.
                switch (CheckLogs(path))
                {
                    case 0:
                        lblEtatLogs.Text = "Etat des logs : égaux!";
                        lblEtatLogs.ForeColor = Color.Green;
                        break;
                    case -1:
                        lblEtatLogs.Text = "Etat des logs : ils sont pas égaux!";
                        lblEtatLogs.ForeColor = Color.Red;
                        break;
                    case -2:
                        lblEtatLogs.Text = "Etat des logs : problème pour trouver un log.";
                        lblEtatLogs.ForeColor = Color.Red;
                        break;
                }
            }
            ldSc.Close();
            this.PopulateGrid();
            this.PopulateCbSearch();

        }

        /// <summary>
        /// cbCrit is Sorted, so the criteria appear in alphabetical order, not in column order.
        /// Each entry is the exact column name that Search puts between brackets.
        /// </summary>
        private void PopulateCbSearch()
        {
            for (int i = 0; i < gridLog.Columns.Count; i++)
            {
                cbCrit.Items.Add(gridLog.Columns[i].HeaderText);
            }
        }

        /// <summary>
        /// The DataTable columns take the designer header texts as names. After Columns.Clear and
        /// the binding, the grid auto-generates columns from those names, so headers such as "Date"
        /// survive and the RowFilter expressions can refer to them.
        /// </summary>
        private void PopulateGrid()
        {
            DataTable dt = new DataTable();
            int i;
            //ajoute les colonnes des datas
            for (i = 0; i < gridLog.Columns.Count; i++)
            {
                dt.Columns.Add(gridLog.Columns[i].HeaderText, typeof(string));
            }

            string path = Registry.GetValue(Program.registryPath, "DicoPath", "").ToString();
            path = Path.GetDirectoryName(path);

            // A missing client log leaves the grid empty; in technician mode CheckLogs has said so.
            StreamReader sr = File.Exists(path + "\\" + Program.logClientPath) ? new StreamReader(path + "\\" + Program.logClientPath, System.Text.Encoding.GetEncoding("iso-8859-1")) : new StreamReader(Stream.Null);
            // Every line is read. The reader is an empty stream when the file is absent, so the
            // loop then ends at once.
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                string[] logs;
                Log log;
                logs = line.Split(';');
                // Only lines with exactly ten fields become rows. A semicolon inside the details
                // gives eleven fields, and that line is skipped without notice.
                if (logs.Length == 10)
                {
                    log = new Log(logs[0], logs[1], logs[2], logs[3], logs[4], logs[6], logs[5], logs[7], logs[8], logs[9]);
                    // Date and time merge into one text cell, "short date, two spaces, short
                    // time". This leaves nine values in the order of the designer columns, and
                    // btnTriDate_Click formats its bounds the same way.
                    dt.Rows.Add(log.DateHeure.ToShortDateString() + "  " + log.DateHeure.ToShortTimeString(),
                        log.LibVersion,
                        log.Version,
                        log.NomMachine,
                        log.NomUtilisateurWindows,
                        log.NomUtilisateurMeCa,
                        log.ZoneApplication,
                        log.Action,
                        log.DetailsAction);
                }

            }
            //recreate columns
            gridLog.Columns.Clear();
            gridLog.DataSource = dt;
            // The last two generated columns, action and details, share the remaining width.
            gridLog.Columns[gridLog.Columns.Count - 1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridLog.Columns[gridLog.Columns.Count - 2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            sr.Close();
            gridLog.Invalidate();
        }

        private void LogReaderFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// The client log and the decrypted technician's copy in the folder are equal when their MD5
        /// hashes match. Both are read here, so a missing file ends in the FileNotFoundException branch.
        /// </summary>
        private int CheckLogs(string path)
        {
            try
            {
                // The client log is read here as UTF-8, while PopulateGrid reads it as ISO-8859-1.
                // Only FileNotFoundException is caught; any other exception from the decryption or
                // the read passes on to Reload.
                string logTech = CryptoClass.DecryptLog(CryptoClass.keyLogTech, CryptoClass.ivLogTech, path + "\\" + CryptoClass.pathLogTech);
                StreamReader srClient = new StreamReader(path + "\\" + Program.logClientPath, System.Text.Encoding.UTF8);
                string logClient = srClient.ReadToEnd();
                srClient.Close();
                if (CryptoClass.CalculateMD5Hash(logClient) == CryptoClass.CalculateMD5Hash(logTech))
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            catch (FileNotFoundException) 
            {
                MessageBox.Show("Fichier log non trouvé", "Fichier log", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -2;
            }
        }

        /// <summary>
        /// The TechniqueFrm receives this form and this form is hidden, not closed.
        /// </summary>
        private void btnCompare_Click(object sender, EventArgs e)
        {
            TechniqueFrm techFrm = new TechniqueFrm(this);
            techFrm.Show();
            this.Hide();
        }

        /// <summary>
        /// The filter searches for the text anywhere in the chosen column. For example, column
        /// "Action" with text "50%" gives "[Action] LIKE '%50[%]%'". The caller checks that a
        /// column is selected.
        /// </summary>
        private void Search()
        {
            (gridLog.DataSource as DataTable).DefaultView.RowFilter = string.Format("[{0}] LIKE '%{1}%'", cbCrit.SelectedItem.ToString(), EscapeLikeValue(tbSearch.Text));
        }

        /// <summary>
        /// In a DataView LIKE pattern, *, %, [ and ] written between brackets match themselves, and
        /// a doubled quote stays inside the string literal. For example, "l'an*" becomes
        /// "l''an[*]".
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    sb.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    sb.Append("''");
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private void tbSearch_TextChanged(object sender, EventArgs e)
        {
            // An empty box or no chosen column clears RowFilter. Because the date range uses the
            // same property, this also drops any date filter, and each filter replaces the other.
            if (!string.IsNullOrEmpty(tbSearch.Text) && cbCrit.SelectedIndex != -1)
            {
                Search();
            }
            else
            {
                (gridLog.DataSource as DataTable).DefaultView.RowFilter = "";
            }
        }

        /// <summary>
        /// btnReload starts hidden by the designer.
        /// </summary>
        private void btnReload_Click(object sender, EventArgs e)
        {
            Reload();
        }

        private void btnTriDate_Click(object sender, EventArgs e)
        {
            // The start must be strictly earlier than the end, so equal dates only show the
            // warning. CONVERT turns the text cells back into DateTime values, and the bounds are
            // passed as strings in the grid's own date format.
            if (dtDe.Value < dtAu.Value)
            {
                (gridLog.DataSource as DataTable).DefaultView.RowFilter = string.Format("CONVERT([Date], 'System.DateTime') >= '{0}' AND CONVERT([Date], 'System.DateTime') <= '{1}'", dtDe.Value.ToShortDateString() + "  " + dtDe.Value.ToShortTimeString(), dtAu.Value.ToShortDateString() + "  " + dtAu.Value.ToShortTimeString());
            }
            else
                MessageBox.Show("Le tri de date est invalide, la date (De) doit être moins récente que la date (Au)", "Tri de date", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// ToTable copies only the rows visible through the view's current filter. Each row becomes
        /// its nine values joined by ';', and the rows are joined by '\n'. When the view is empty,
        /// no file is written.
        /// </summary>
        public static void ConvertToCsv(DataView view, FolderBrowserDialog exportDialog)
        {
            if (exportDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DataTableReader reader = view.ToTable().CreateDataReader();

                if (reader.HasRows)
                {
                    object[] rowContent;
                    string line = "";
                    while (reader.Read())
                    {
                        rowContent = new Object[9];
                        reader.GetValues(rowContent);
                        for (int i = 0; i < rowContent.Length; i++)
                        {
                            line = line + rowContent[i].ToString() + ";";
                        }
                        // Drops the trailing ';' after the ninth value.
                        line = line.Remove(line.Length - 1);
                        line += "\n";
                    }
                    // The file is opened in append mode, so each export adds to an existing
                    // exportLog.csv in that folder. WriteLine then adds a line terminator after
                    // the final '\n'.
                    StreamWriter strW = new StreamWriter(exportDialog.SelectedPath + @"\exportLog.csv", true, System.Text.Encoding.GetEncoding("iso-8859-1"));
                    strW.WriteLine(line);
                    strW.Close();
                    MessageBox.Show("Exportation terminée!", "Exportation du Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                    MessageBox.Show("Il n'y a pas de lignes dans le log actif!", "Log actif", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnExport_Click(object sender, EventArgs e)
        {
            // Passing DefaultView makes the export follow the active search or date filter.
            // btnExport starts hidden by the designer.
            ConvertToCsv((gridLog.DataSource as DataTable).DefaultView, exportDialog);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The nine designer columns fix the header texts and the order that PopulateGrid copies.
        /// Their column-level widths and formats are lost when PopulateGrid clears and regenerates
        /// the columns.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LogReaderFrm));
            DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle2 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle3 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle4 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle5 = new DataGridViewCellStyle();
            DataGridViewCellStyle dataGridViewCellStyle6 = new DataGridViewCellStyle();
            this.gridLog = new DataGridView();
            this.Column1 = new DataGridViewTextBoxColumn();
            this.libVerLogiciel = new DataGridViewTextBoxColumn();
            this.NumVersion = new DataGridViewTextBoxColumn();
            this.NomPoste = new DataGridViewTextBoxColumn();
            this.NomUtilWin = new DataGridViewTextBoxColumn();
            this.NomUtilisateur = new DataGridViewTextBoxColumn();
            this.ZonAppli = new DataGridViewTextBoxColumn();
            this.Action = new DataGridViewTextBoxColumn();
            this.DetailAction = new DataGridViewTextBoxColumn();
            this.btnTech = new Button();
            this.tbSearch = new TextBox();
            this.cbCrit = new ComboBox();
            this.label1 = new Label();
            this.label2 = new Label();
            this.lblEtatLogs = new Label();
            this.btnReload = new Button();
            this.label3 = new Label();
            this.label4 = new Label();
            this.dtDe = new DateTimePicker();
            this.dtAu = new DateTimePicker();
            this.btnTriDate = new Button();
            this.btnExport = new Button();
            this.exportDialog = new FolderBrowserDialog();
            ((ISupportInitialize)(this.gridLog)).BeginInit();
            this.SuspendLayout();

            this.gridLog.AllowUserToAddRows = false;
            this.gridLog.AllowUserToDeleteRows = false;
            this.gridLog.AllowUserToOrderColumns = true;
            dataGridViewCellStyle1.BackColor = Color.FromArgb(224, 224, 224);
            this.gridLog.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
            this.gridLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gridLog.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells;
            this.gridLog.BackgroundColor = SystemColors.ControlLightLight;
            dataGridViewCellStyle2.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle2.BackColor = SystemColors.Control;
            dataGridViewCellStyle2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle2.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle2.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
            this.gridLog.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle2;
            this.gridLog.Columns.AddRange(new DataGridViewColumn[] {
                this.Column1,
                this.libVerLogiciel,
                this.NumVersion,
                this.NomPoste,
                this.NomUtilWin,
                this.NomUtilisateur,
                this.ZonAppli,
                this.Action,
                this.DetailAction});
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.BackColor = SystemColors.Window;
            dataGridViewCellStyle3.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle3.ForeColor = SystemColors.ControlText;
            dataGridViewCellStyle3.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
            this.gridLog.DefaultCellStyle = dataGridViewCellStyle3;
            this.gridLog.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.gridLog.Location = new Point(12, 70);
            this.gridLog.Margin = new Padding(0);
            this.gridLog.Name = "gridLog";
            dataGridViewCellStyle4.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = SystemColors.Control;
            dataGridViewCellStyle4.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle4.ForeColor = SystemColors.WindowText;
            dataGridViewCellStyle4.SelectionBackColor = SystemColors.Highlight;
            dataGridViewCellStyle4.SelectionForeColor = SystemColors.HighlightText;
            dataGridViewCellStyle4.WrapMode = DataGridViewTriState.True;
            this.gridLog.RowHeadersDefaultCellStyle = dataGridViewCellStyle4;
            this.gridLog.RowHeadersWidth = 15;
            dataGridViewCellStyle5.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle5.Font = new Font("Verdana", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            dataGridViewCellStyle5.WrapMode = DataGridViewTriState.True;
            this.gridLog.RowsDefaultCellStyle = dataGridViewCellStyle5;
            this.gridLog.RowTemplate.DefaultCellStyle.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.gridLog.Size = new Size(1136, 497);
            this.gridLog.TabIndex = 0;
            this.gridLog.VirtualMode = true;

            this.Column1.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            dataGridViewCellStyle6.Format = "d";
            dataGridViewCellStyle6.NullValue = null;
            this.Column1.DefaultCellStyle = dataGridViewCellStyle6;
            this.Column1.HeaderText = "Date";
            this.Column1.MaxInputLength = 8;
            this.Column1.Name = "Column1";
            this.Column1.Width = 55;

            this.libVerLogiciel.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.libVerLogiciel.HeaderText = "Libellé Version du logiciel";
            this.libVerLogiciel.Name = "libVerLogiciel";
            this.libVerLogiciel.Width = 150;

            this.NumVersion.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.NumVersion.HeaderText = "Version du logiciel";
            this.NumVersion.Name = "NumVersion";
            this.NumVersion.Width = 117;

            this.NomPoste.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.NomPoste.HeaderText = "Nom du Poste";
            this.NomPoste.Name = "NomPoste";
            this.NomPoste.Width = 99;

            this.NomUtilWin.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.NomUtilWin.HeaderText = "Nom Windows";
            this.NomUtilWin.Name = "NomUtilWin";
            this.NomUtilWin.Width = 101;

            this.NomUtilisateur.AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
            this.NomUtilisateur.HeaderText = "Nom MéCa";
            this.NomUtilisateur.Name = "NomUtilisateur";
            this.NomUtilisateur.Width = 85;

            this.ZonAppli.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
            this.ZonAppli.HeaderText = "Zone d'application de l'évenement";
            this.ZonAppli.Name = "ZonAppli";
            this.ZonAppli.Width = 194;

            this.Action.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Action.HeaderText = "Action";
            this.Action.Name = "Action";

            this.DetailAction.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.DetailAction.HeaderText = "Détails de l'Action";
            this.DetailAction.Name = "DetailAction";

            this.btnTech.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnTech.Font = new Font("Microsoft Sans Serif", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.btnTech.Location = new Point(970, 7);
            this.btnTech.Name = "btnTech";
            this.btnTech.Size = new Size(178, 60);
            this.btnTech.TabIndex = 1;
            this.btnTech.Text = "Menu Technicien";
            this.btnTech.UseVisualStyleBackColor = true;
            this.btnTech.Click += new EventHandler(this.btnCompare_Click);

            this.tbSearch.Location = new Point(354, 41);
            this.tbSearch.Name = "tbSearch";
            this.tbSearch.Size = new Size(100, 20);
            this.tbSearch.TabIndex = 2;
            this.tbSearch.TextChanged += new EventHandler(this.tbSearch_TextChanged);

            this.cbCrit.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.cbCrit.FormattingEnabled = true;
            this.cbCrit.Location = new Point(70, 40);
            this.cbCrit.Name = "cbCrit";
            this.cbCrit.Size = new Size(177, 21);
            this.cbCrit.Sorted = true;
            this.cbCrit.TabIndex = 3;

            this.label1.AutoSize = true;
            this.label1.Location = new Point(288, 44);
            this.label1.Name = "label1";
            this.label1.Size = new Size(66, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Recherche: ";

            this.label2.AutoSize = true;
            this.label2.Location = new Point(12, 44);
            this.label2.Name = "label2";
            this.label2.Size = new Size(52, 13);
            this.label2.TabIndex = 6;
            this.label2.Text = "Colonne: ";

            this.lblEtatLogs.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblEtatLogs.AutoSize = true;
            this.lblEtatLogs.Location = new Point(735, 32);
            this.lblEtatLogs.Name = "lblEtatLogs";
            this.lblEtatLogs.Size = new Size(74, 13);
            this.lblEtatLogs.TabIndex = 7;
            this.lblEtatLogs.Text = "Etat des logs: ";

            this.btnReload.Visible = false;
            this.btnReload.Location = new Point(519, 13);
            this.btnReload.Name = "btnReload";
            this.btnReload.Size = new Size(114, 23);
            this.btnReload.TabIndex = 8;
            this.btnReload.Text = "Recharger le log";
            this.btnReload.UseVisualStyleBackColor = true;
            this.btnReload.Click += new EventHandler(this.btnReload_Click);

            this.label3.AutoSize = true;
            this.label3.Location = new Point(15, 7);
            this.label3.Name = "label3";
            this.label3.Size = new Size(21, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Du";

            this.label4.AutoSize = true;
            this.label4.Location = new Point(195, 9);
            this.label4.Name = "label4";
            this.label4.Size = new Size(20, 13);
            this.label4.TabIndex = 10;
            this.label4.Text = "Au";

            this.dtDe.Format = DateTimePickerFormat.Short;
            this.dtDe.Location = new Point(42, 6);
            this.dtDe.Name = "dtDe";
            this.dtDe.Size = new Size(113, 20);
            this.dtDe.TabIndex = 11;

            this.dtAu.Format = DateTimePickerFormat.Short;
            this.dtAu.Location = new Point(221, 6);
            this.dtAu.Name = "dtAu";
            this.dtAu.Size = new Size(113, 20);
            this.dtAu.TabIndex = 12;

            this.btnTriDate.Location = new Point(341, 6);
            this.btnTriDate.Name = "btnTriDate";
            this.btnTriDate.Size = new Size(113, 23);
            this.btnTriDate.TabIndex = 13;
            this.btnTriDate.Text = "Trier avec la date";
            this.btnTriDate.UseVisualStyleBackColor = true;
            this.btnTriDate.Click += new EventHandler(this.btnTriDate_Click);

            this.btnExport.Visible = false;
            this.btnExport.Location = new Point(519, 43);
            this.btnExport.Name = "btnExport";
            this.btnExport.Size = new Size(114, 23);
            this.btnExport.TabIndex = 14;
            this.btnExport.Text = "Exporter le log actif";
            this.btnExport.UseVisualStyleBackColor = true;
            this.btnExport.Click += new EventHandler(this.btnExport_Click);

            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1160, 579);
            this.Controls.Add(this.btnExport);
            this.Controls.Add(this.btnTriDate);
            this.Controls.Add(this.dtAu);
            this.Controls.Add(this.dtDe);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnReload);
            this.Controls.Add(this.lblEtatLogs);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbCrit);
            this.Controls.Add(this.tbSearch);
            this.Controls.Add(this.btnTech);
            this.Controls.Add(this.gridLog);
            this.Name = "LogReaderFrm";
            this.Text = "Lecture du Log";
            this.Icon = ((Icon)resources.GetObject("garage"));
            this.FormClosing += new FormClosingEventHandler(this.LogReaderFrm_FormClosing);
            ((ISupportInitialize)(this.gridLog)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
