/*
 * Builds a window where the user names a source file, a target file and a password, picks RC2 or
 * TripleDES, and starts encryption or decryption with a button. RunCrypto passes the three text
 * boxes to the chosen class's static EncryptFile or DecryptFile and awaits its Task<bool>, keeping
 * both buttons disabled until it finishes. Both classes' static ProgressChanged events feed one
 * handler, which moves the bar and the percent label on the window's thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using FileCrypt.Crypto;

namespace FileCrypt
{
    /// <summary>
    /// Huvudfönstret: krypterar eller dekrypterar vald fil med angivet lösenord.
    /// </summary>
    public class MainForm : Form
    {
        private TextBox txtFile = new TextBox();
        private TextBox txtNewFile = new TextBox();
        private TextBox txtPwd = new TextBox { UseSystemPasswordChar = true };
        private ComboBox cmbAlg = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private Button btnEncrypt = new Button { Text = "Encrypt" };
        private Button btnDecrypt = new Button { Text = "Decrypt" };
        private ProgressBar prgBar = new ProgressBar();
        private Label lblPrg = new Label { Text = "0 %" };

        /// <summary>
        /// Skapar kontrollerna och prenumererar på krypteringsklassernas procentdisplay.
        /// </summary>
        public MainForm()
        {
            Text = "FileCrypt";
            ClientSize = new Size(400, 205);
            cmbAlg.Items.AddRange(new object[] { "RC2", "TripleDES" });
            // Index 0 makes RC2 the default choice.
            cmbAlg.SelectedIndex = 0;

            // Added in tab order: file, new file, password, algorithm, Encrypt, Decrypt.
            AddRow("File:", txtFile, 10);
            AddRow("New file:", txtNewFile, 40);
            AddRow("Password:", txtPwd, 70);
            AddRow("Algorithm:", cmbAlg, 100);
            btnEncrypt.SetBounds(100, 135, 90, 25);
            btnDecrypt.SetBounds(200, 135, 90, 25);
            prgBar.SetBounds(10, 175, 320, 20);
            lblPrg.SetBounds(340, 178, 50, 20);
            Controls.AddRange(new Control[] { btnEncrypt, btnDecrypt, prgBar, lblPrg });

            // Each click awaits RunCrypto, so the window's thread stays free while the file is
            // processed; true selects encryption and false decryption.
            btnEncrypt.Click += async (sender, e) => await RunCrypto(true);
            btnDecrypt.Click += async (sender, e) => await RunCrypto(false);
            RC2CryptoClass.ProgressChanged += OnProgressChanged;
            TripleDESCryptoClass.ProgressChanged += OnProgressChanged;
        }

        // A label and its field on one row.
        private void AddRow(string text, Control field, int top)
        {
            // Top + 3 lowers the label so its text lines up with the 20-pixel-high field beside
            // it.
            Controls.Add(new Label { Text = text, Left = 10, Top = top + 3, Width = 85 });
            field.SetBounds(100, top, 290, 20);
            Controls.Add(field);
        }

        // Events come from the worker thread, so the display is set on the window's thread.
        private void OnProgressChanged(int prgInt)
        {
            // The ProgressBar keeps its default range of 0 to 100, so prgInt must stay in that
            // range or setting Value throws.
            BeginInvoke((Action)(() =>
            {
                prgBar.Value = prgInt;
                lblPrg.Text = prgInt + " %";
            }));
        }

        private async Task RunCrypto(bool encrypt)
        {
            // Disabling both buttons keeps a second run from starting before this one has
            // finished.
            btnEncrypt.Enabled = btnDecrypt.Enabled = false;
            Task<bool> cryptTask;
            // Any text other than RC2 selects TripleDES.
            if (cmbAlg.Text == "RC2")
                cryptTask = encrypt ? RC2CryptoClass.EncryptFile(txtFile.Text, txtNewFile.Text, txtPwd.Text) : RC2CryptoClass.DecryptFile(txtFile.Text, txtNewFile.Text, txtPwd.Text);
            else
                cryptTask = encrypt ? TripleDESCryptoClass.EncryptFile(txtFile.Text, txtNewFile.Text, txtPwd.Text) : TripleDESCryptoClass.DecryptFile(txtFile.Text, txtNewFile.Text, txtPwd.Text);
            bool result = await cryptTask;
            btnEncrypt.Enabled = btnDecrypt.Enabled = true;

            // On false the crypto class has shown its error box already.
            if (result)
                MessageBox.Show("The file was " + (encrypt ? "encrypted." : "decrypted."), "FileCrypt", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
