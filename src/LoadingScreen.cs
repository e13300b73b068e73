/*
 * Borderless splash window with a label and a marquee progress bar; LogReaderFrm.Reload shows it
 * during the technician log check and closes it before the grid is filled.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LogReader
{
    public class LoadingScreen : Form
    {
        private IContainer components;

        private Label label1;
        private ProgressBar progress;

        public LoadingScreen()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// With the Marquee style the bar animates continuously, so the step value has no visible
        /// effect on progress; it is never performed, since PerformStep throws
        /// InvalidOperationException on a Marquee bar.
        /// </summary>
        private void LoadingScreen_Shown(object sender, EventArgs e)
        {
            Random random = new Random();
            // Random.Next excludes its upper bound, so the step is a value from -5 to 4.
            this.progress.Step = random.Next(-5, 5);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);

        }


        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LoadingScreen));
            this.label1 = new Label();
            this.progress = new ProgressBar();
            this.SuspendLayout();

            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.Location = new Point(53, 36);
            this.label1.Name = "label1";
            this.label1.Size = new Size(163, 18);
            this.label1.TabIndex = 0;
            this.label1.Text = "Chargement en cours...";

            this.progress.ForeColor = SystemColors.HighlightText;
            this.progress.Location = new Point(12, 85);
            this.progress.Name = "progress";
            this.progress.Size = new Size(238, 23);
            this.progress.Style = ProgressBarStyle.Marquee;
            this.progress.TabIndex = 1;
            
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(262, 136);
            this.Controls.Add(this.progress);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "LoadingScreen";
            this.Text = "Chargement en cours";
            this.Icon = ((Icon)resources.GetObject("garage"));
            this.Shown += new EventHandler(this.LoadingScreen_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
