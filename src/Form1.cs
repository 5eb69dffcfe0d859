/*
 * A small browser window that lets the user open a page and either save its HTML source or cancel,
 * then reports the outcome to whatever reads StockeSource.ini in the user's Personal folder. On
 * load, the site list is filled from the bracketed section headers of sudokuoffice.ini next to the
 * executable. Picking an entry copies it into the address box, and Go navigates to it. Saving
 * writes the page source to a chosen .txt file and puts that file's path in StockeSource.ini.
 * Cancelling, or closing the form any other way, writes "Annulation" there instead. The
 * FichierCreated flag keeps the closing handler from overwriting a result that has already been
 * written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace Navigateur
{
    public class Form1 : Form
    {
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.TextBox txtAddress;
        private System.Windows.Forms.Button btDownload;
        private System.Windows.Forms.Button btGo;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.Windows.Forms.SaveFileDialog sFD1;
        private System.Windows.Forms.ComboBox cbListeSites;
        private System.Windows.Forms.Button btAnnuler;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Set to true once a result has been written to StockeSource.ini (a saved path or
        /// "Annulation"), so that Form1_FormClosing does not write "Annulation" a second time.
        /// Form1_Load resets it to false.
        /// </summary>
        private bool FichierCreated;
        private System.Windows.Forms.Label label2;
        private System.ComponentModel.Container components;

        public Form1()
        {
            InitializeComponent();
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.btDownload = new System.Windows.Forms.Button();
            this.btGo = new System.Windows.Forms.Button();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.sFD1 = new System.Windows.Forms.SaveFileDialog();
            this.cbListeSites = new System.Windows.Forms.ComboBox();
            this.btAnnuler = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(994, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // txtAddress
            // 
            this.txtAddress.AutoCompleteCustomSource.AddRange(new string[] {
            "https://www.e-sudoku.fr/jouer-sudoku-solo.php",
            "http://www.lesudokugratuit.com/fr/",
            "https://www.programme.tv/sudoku/"});
            this.txtAddress.Location = new System.Drawing.Point(288, 1);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(460, 20);
            this.txtAddress.TabIndex = 1;
            // 
            // btDownload
            // 
            this.btDownload.Location = new System.Drawing.Point(790, 0);
            this.btDownload.Name = "btDownload";
            this.btDownload.Size = new System.Drawing.Size(113, 23);
            this.btDownload.TabIndex = 2;
            this.btDownload.Text = "Télécharger la page";
            this.btDownload.UseVisualStyleBackColor = true;
            this.btDownload.Click += new System.EventHandler(this.btDownload_Click);
            // 
            // btGo
            // 
            this.btGo.Location = new System.Drawing.Point(750, 0);
            this.btGo.Name = "btGo";
            this.btGo.Size = new System.Drawing.Size(34, 23);
            this.btGo.TabIndex = 3;
            this.btGo.Text = "Go";
            this.btGo.UseVisualStyleBackColor = true;
            this.btGo.Click += new System.EventHandler(this.btGo_Click);
            // 
            // webBrowser1
            // 
            this.webBrowser1.Location = new System.Drawing.Point(69, 107);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(319, 213);
            this.webBrowser1.TabIndex = 4;
            this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
            this.webBrowser1.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);
            // 
            // cbListeSites
            // 
            this.cbListeSites.FormattingEnabled = true;
            this.cbListeSites.Items.AddRange(new object[] {
            "https://www.e-sudoku.fr/jouer-sudoku-solo.php",
            "http://www.lesudokugratuit.com/fr/",
            "https://www.programme.tv/sudoku/"});
            this.cbListeSites.Location = new System.Drawing.Point(64, 0);
            this.cbListeSites.Name = "cbListeSites";
            this.cbListeSites.Size = new System.Drawing.Size(181, 21);
            this.cbListeSites.TabIndex = 5;
            this.cbListeSites.SelectedIndexChanged += new System.EventHandler(this.cbListeSites_SelectedIndexChanged);
            // 
            // btAnnuler
            // 
            this.btAnnuler.Location = new System.Drawing.Point(909, 1);
            this.btAnnuler.Name = "btAnnuler";
            this.btAnnuler.Size = new System.Drawing.Size(75, 23);
            this.btAnnuler.TabIndex = 6;
            this.btAnnuler.Text = "Annuler";
            this.btAnnuler.UseVisualStyleBackColor = true;
            this.btAnnuler.Click += new System.EventHandler(this.btAnnuler_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(1, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(62, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Choisissez :";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(250, 4);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(32, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "URL:";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(994, 738);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btAnnuler);
            this.Controls.Add(this.cbListeSites);
            this.Controls.Add(this.webBrowser1);
            this.Controls.Add(this.btGo);
            this.Controls.Add(this.btDownload);
            this.Controls.Add(this.txtAddress);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btGo_Click(object sender, EventArgs e)
        {
            Uri myUri;
            // An empty address is ignored silently, with no message and no navigation.
            if (txtAddress.Text == "")
                return;
            try //Gestion des exceptions Exception
            {
                myUri = new Uri(txtAddress.Text);
            }
            catch (UriFormatException ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Download stays disabled until webBrowser1_DocumentCompleted re-enables it, so the
            // page source cannot be saved while the page is still loading.
            btDownload.Enabled = false;
            webBrowser1.ScriptErrorsSuppressed = true;
            webBrowser1.Navigate(myUri);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            string racine;
            string strFichierIni;
            string ligneFichierIni;
            StreamReader readerFichierIni = null;
            ligneFichierIni = null;
            racine = Application.StartupPath; // récupère le repertoire de la racine du programme
            // Makes sure the folder ends with a backslash before the file name is appended, for
            // example "C:\App" becomes "C:\App\sudokuoffice.ini". The same pattern is repeated for
            // the Personal folder in the other handlers.
            if (racine.Substring(racine.Length - 1) != @"\")
                racine = racine + @"\";
            strFichierIni = racine + "sudokuoffice.ini";
            // The designer-supplied entries are discarded, so the list shows only what the ini
            // file provides. If the file is missing, the list stays empty after the message.
            cbListeSites.Items.Clear();
            try //Gestion des exceptions Exception
            {
                readerFichierIni = new StreamReader(strFichierIni);
                while (!readerFichierIni.EndOfStream)
                {
                    ligneFichierIni = readerFichierIni.ReadLine();
                    // Only lines that start with '[' are kept; every other line of the ini file is
                    // skipped.
                    if (!String.IsNullOrEmpty(ligneFichierIni) && ligneFichierIni[0] == '[')
                    {
                        // Because index 0 is '[', LastIndexOf returns -1 when there is no ']' and
                        // at least 1 otherwise. For example, "[abc]" gives fin=4 and "abc". "[abc"
                        // has no ']' and keeps everything after '[' ("abc"). "[a]b]" cuts at the
                        // last ']' and gives "a]b". "[]" adds an empty entry.
                        int fin = ligneFichierIni.LastIndexOf(']');
                        if (fin <= 0)
                            ligneFichierIni = ligneFichierIni.Substring(1, ligneFichierIni.Length - 1);
                        else
                            ligneFichierIni = ligneFichierIni.Substring(1, fin - 1);
                        cbListeSites.Items.Add(ligneFichierIni);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (readerFichierIni != null)
                    readerFichierIni.Close();
            }
            // Runs even when reading the ini file failed, so the form still opens maximized with
            // an empty site list.
            this.WindowState = FormWindowState.Maximized;
            FichierCreated = false;
            webBrowser1.Size = ClientSize;
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Shows the address actually loaded, which can differ from what was typed if the site
            // redirected.
            txtAddress.Text = webBrowser1.Url.AbsoluteUri;
            btDownload.Enabled = true;
        }

        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Runs for every navigation, including links clicked inside the page, so Download is
            // only available for a fully loaded document.
            btDownload.Enabled = false;
        }

        private void btDownload_Click(object sender, EventArgs e)
        {
            string racine;
            string fichierSauve;
            byte[] barText;
            string strFichierAStocker;
            FileStream fsText;
            StreamWriter writerFichierIni;
            String strFichierIni;
            fsText = null;
            writerFichierIni = null;
            barText = null;
            racine = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (racine.Substring(racine.Length - 1) != @"\")
                racine = racine + @"\";
            strFichierIni = racine + "StockeSource.ini";
            // The source is captured before the dialog opens. The saved text is the document as it
            // was when Download was clicked.
            fichierSauve = webBrowser1.DocumentText;
            sFD1.DefaultExt = ".txt";
            sFD1.Filter = "Fichiers texte|*.txt";
            DialogResult result = sFD1.ShowDialog();
            // If the dialog is cancelled, nothing is written and the form stays open.
            if (result == DialogResult.OK)
            {
                strFichierAStocker = sFD1.FileName;
                try //Gestion des exceptions Exception
                {
                    // A buffer size of 1 means no buffer, so a full disk fails in Write below and not
                    // later in Close.
                    fsText = new FileStream(strFichierAStocker, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
                using (fsText)
                {
                    // The source is written in UTF-8, so every character is kept. For example 'é'
                    // (U+00E9) is written as 0xC3 0xA9 and '€' (U+20AC) as 0xE2 0x82 0xAC.
                    barText = System.Text.Encoding.UTF8.GetBytes(fichierSauve);
                    try
                    {
                        fsText.Write(barText, 0, barText.Length);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        // The page was not saved: StockeSource.ini is left as it is and the form
                        // stays open.
                        return;
                    }
                    finally
                    {
                        fsText.Close();
                    }

                    try //Gestion des exceptions Exception
                    {
                        // StreamWriter with only a path replaces any previous content, so
                        // StockeSource.ini always holds a single line: the latest saved path.
                        writerFichierIni = new StreamWriter(strFichierIni);
                        writerFichierIni.WriteLine(strFichierAStocker);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        if (writerFichierIni != null)
                        {
                            writerFichierIni.Close();
                        }
                    }
                    // This must be set before Close, because otherwise FormClosing would overwrite
                    // the saved path with "Annulation". It is set even if writing StockeSource.ini
                    // failed.
                    FichierCreated = true;
                    this.Close();
                }
            }
        }

        private void cbListeSites_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cbListeSites.Text != "")
            {
                txtAddress.Text = cbListeSites.Text; // Récupère l'url à afficher
            }
        }

        private void btAnnuler_Click(object sender, EventArgs e)
        {
            string racine;
            String strFichierIni;
            StreamWriter writerFichierIni;
            String stFichier;
            racine = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (racine.Substring(racine.Length - 1) != @"\")
                racine = racine + @"\";
            strFichierIni = racine + "StockeSource.ini";
            stFichier = "Annulation";
            writerFichierIni = null;
            try //Gestion des exceptions Exception
            {
                // Overwrites StockeSource.ini with the single line "Annulation".
                writerFichierIni = new StreamWriter(strFichierIni);
                writerFichierIni.WriteLine(stFichier);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (writerFichierIni != null)
                    writerFichierIni.Close();
            }
            // Set even if the write above failed, so closing will not try to write "Annulation"
            // again.
            FichierCreated = true;
            this.Close();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            string racine;
            String strFichierIni;
            StreamWriter writerFichierIni;
            String stFichier;
            writerFichierIni = null;
            // Handles closes that did not come from Download or Annuler, such as the window's
            // close button. The close is never cancelled, and a write failure only shows a
            // message.
            if (!FichierCreated)
            {
                racine = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (racine.Substring(racine.Length - 1) != @"\")
                    racine = racine + @"\";
                strFichierIni = racine + "StockeSource.ini";
                stFichier = "Annulation";
                try //Gestion des exceptions Exception
                {
                    writerFichierIni = new StreamWriter(strFichierIni);
                    writerFichierIni.WriteLine(stFichier);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    if (writerFichierIni != null)
                        writerFichierIni.Close();
                }
            }
            
        }
    }
}
