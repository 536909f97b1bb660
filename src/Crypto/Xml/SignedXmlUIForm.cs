/*
 * Shows one XML signature in a two-tab dialog. The first tab gives a validity message chosen from
 * the signature's status code, plus the signer's simple name and the signing time; the second
 * lists the signature's parts. The constructor only stores the STBXmlSignature, and the Load
 * handler reads it and fills every control; an exception there is logged and closes the form. Each
 * list row carries an extra detail text beyond its two visible columns, which the selection
 * handler copies into the value box. The certificate button passes the resolved certificate to
 * Utils.DisplayCertificate.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Xml
{
    public class SignedXmlUIForm : Form
    {
        /// <summary>
        /// Read by every handler without a null check; a null signature makes Load throw, which is
        /// logged and closes the form.
        /// </summary>
        private STBXmlSignature m_signature;
        private Button btnOk;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private GroupBox gbInfo;
        private PictureBox pictureBox1;
        private TabPage tabPage2;
        private Button btnCertificate;
        private TextBox edTimeStamp;
        private TextBox edName;
        private Label label2;
        private Label label1;
        private Label lblStatus;
        private Label label3;
        private Label label4;
        /// <summary>
        /// Has two visible columns. The third text of each row is never shown in the list and only
        /// feeds edValue.
        /// </summary>
        private ListView lvContent;
        private Label label5;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private RichTextBox edValue;

        /// <summary>
        /// Конструктор формы SignedXmlUIForm
        /// </summary>
        /// <param name="signature">Подпись STBXmlSignature</param>
        public SignedXmlUIForm(STBXmlSignature signature)
        {
            // Must run first: it creates the controls and wires the Load, Click and
            // SelectedIndexChanged handlers, all of which expect m_signature to be set before the
            // form is shown.
            InitializeComponent();

            m_signature = signature;
        }

        /// <summary>
        /// Событие "Форма загружена"
        /// </summary>
        private void SignedXmlUIForm_Load(object sender, EventArgs e)
        {
            try
            {
                // OperationSucceeded is the only valid state. Each listed error code adds a reason line.
                // Any other value gets only the generic "invalid" text.
                int signatureStatus = m_signature.Status;

                switch (signatureStatus)
                {
                    case (int) ErrorCode.CertificateRevoked:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Сертификат открытого ключа отозван.";
                        break;

                    case (int) ErrorCode.RevokationStatusIsUnknown:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Невозможно проверить статус отзыва сертификата.";
                        break;

                    case (int) ErrorCode.RootCACertificateNotFound:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Сертификат Центра сертификации недействителен.";
                        break;

                    case (int) ErrorCode.CACertificateNotFound:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Не найден сертификат Центра сертификации.";
                        break;

                    case (int) ErrorCode.CertificateHasInvalidSignature:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "ЭЦП сертификата открытого ключа недействительна.";
                        break;

                    case (int) ErrorCode.CertificateExpired:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Срок действия сертификата истек.";
                        break;

                    case (int) ErrorCode.UnsupportedSignatureAlgorithm:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Не найден сертификат открытого ключа.";
                        break;

                    case (int) ErrorCode.InvalidSignature:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Неверное значение электронной цифровой подписи.";
                        break;

                    case (int) ErrorCode.CannotFindSignatureDataCorrespondingSelector:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Отсутствуют данные электронной цифровой подписи.";
                        break;

                    case (int) ErrorCode.CertificateNotFound:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Не найден действительный сертификат пользователя.";
                        break;

                    case (int) ErrorCode.InternalError:
                        lblStatus.Text =
                            "Эта электронная цифровая подпись недействительна." +
                            Environment.NewLine + "Внутренняя ошибка при проверке подписи.";
                        break;

                    case (int) ErrorCode.OperationSucceeded:
                        lblStatus.Text = "Эта электронная цифровая подпись действительна.";
                        break;

                    default:
                        lblStatus.Text = "Эта электронная цифровая подпись недействительна.";
                        break;
                }

                // KeyInfo.Certificate searches the embedded certificates again on every read,
                // first by subject key id and then by issuer and serial number. It therefore runs
                // twice here when a certificate is found.
                if (m_signature.KeyInfo.Certificate != null)
                {
                    edName.Text = m_signature.KeyInfo.Certificate.GetNameInfo(X509NameType.SimpleName,
                        false);
                    // The button starts disabled from InitializeComponent and is enabled only
                    // here, when a certificate resolves.
                    btnCertificate.Enabled = true;
                }
                else
                {
                    edName.Text = "Не определено";
                    btnCertificate.Enabled = false;
                }

                // A SigningTime of DateTime.MinValue counts as absent here and for the TimeStamp
                // row at the end. "F" is the current culture's full date and long time pattern.
                edTimeStamp.Text = m_signature.SigningTime == DateTime.MinValue
                    ? "Не определено"
                    : m_signature.SigningTime.ToString("F");

                // Rows are added by key so their subitems can be reached through the key indexer.
                // Subitem 1 fills the visible Value column and subitem 2 is the detail text shown
                // on selection; Id and SignatureAlgorithm use the same text for both.
                if (!string.IsNullOrEmpty(m_signature.Id))
                {
                    lvContent.Items.Add("Id", "Идентификатор", 0);
                    lvContent.Items["Id"].SubItems.Add(m_signature.Id);
                    lvContent.Items["Id"].SubItems.Add(m_signature.Id);
                }

                if (!string.IsNullOrEmpty(m_signature.SignatureAlgorithm))
                {
                    lvContent.Items.Add("SignatureAlgorithm", "Алгоритм подписи", 0);
                    lvContent.Items["SignatureAlgorithm"].SubItems.Add(m_signature.SignatureAlgorithm);
                    lvContent.Items["SignatureAlgorithm"].SubItems.Add(m_signature.SignatureAlgorithm);
                }

                // Keys Reference0, Reference1 and so on keep one row per reference. The detail
                // text joins the URI, the digest method and the byte-spaced hex digest with CRLF
                // line breaks.
                for (var i = 0; i < m_signature.References.Count; i++)
                {
                    STBXmlReference reference = m_signature.References[i];
                    lvContent.Items.Add("Reference" + i.ToString(), "Ссылка", 0);
                    lvContent.Items["Reference" + i.ToString()].SubItems.Add(reference.Uri);
                    lvContent.Items["Reference" + i.ToString()].SubItems.Add("URI:\r\n" + reference.Uri +
                                                                             "\r\nМетод дайджеста:\r\n" +
                                                                             reference.DigestAlgorithm +
                                                                             "\r\nДайджест:\r\n" +
                                                                             FormatHexString(reference.DigestValue));
                }

                if (!string.IsNullOrEmpty(m_signature.SignatureValue))
                {
                    lvContent.Items.Add("SignatureValue", "Значение подписи", 0);
                    lvContent.Items["SignatureValue"].SubItems.Add(m_signature.SignatureValue);
                    // The Value column keeps the plain hex; only the detail text is split into
                    // byte pairs.
                    lvContent.Items["SignatureValue"].SubItems.Add(FormatHexString(m_signature.SignatureValue));
                }

                // SubjectKeyId is hex produced by STBKeyInfo, so it is spaced into byte pairs for
                // the detail box, like the signature value.
                if (!string.IsNullOrEmpty(m_signature.KeyInfo.SubjectKeyId))
                {
                    lvContent.Items.Add("SubjectPKI", "Идентификатор ключа", 0);
                    lvContent.Items["SubjectPKI"].SubItems.Add(m_signature.KeyInfo.SubjectKeyId);
                    lvContent.Items["SubjectPKI"].SubItems.Add(FormatHexString(m_signature.KeyInfo.SubjectKeyId));
                }

                if (!string.IsNullOrEmpty(m_signature.KeyInfo.SubjectName))
                {
                    lvContent.Items.Add("SubjectName", "Субъект", 0);
                    lvContent.Items["SubjectName"].SubItems.Add(m_signature.KeyInfo.SubjectName);
                    lvContent.Items["SubjectName"].SubItems.Add(m_signature.KeyInfo.SubjectName);
                }

                // The row needs both parts. The default issuer-serial that STBKeyInfo returns when
                // none is present has both parts null, so it is skipped.
                if (!string.IsNullOrEmpty(m_signature.KeyInfo.IssuerSerial.IssuerName))
                {
                    if (!string.IsNullOrEmpty(m_signature.KeyInfo.IssuerSerial.SerialNumber))
                    {
                        lvContent.Items.Add("IssuerSerial", "Издатель", 0);
                        lvContent.Items["IssuerSerial"].SubItems.Add(m_signature.KeyInfo.IssuerSerial.IssuerName);
                        lvContent.Items["IssuerSerial"].SubItems.Add("Издатель:\r\n" +
                                                                     m_signature.KeyInfo.IssuerSerial.IssuerName +
                                                                     "\r\nСерийный номер сертификата субъекта:\r\n" +
                                                                     m_signature.KeyInfo.IssuerSerial.SerialNumber);
                    }
                }

                // The column uses the default ToString format and the detail uses the full "F"
                // format.
                if (m_signature.SigningTime != DateTime.MinValue)
                {
                    lvContent.Items.Add("TimeStamp", "Отметка времени", 0);
                    lvContent.Items["TimeStamp"].SubItems.Add(m_signature.SigningTime.ToString());
                    lvContent.Items["TimeStamp"].SubItems.Add(m_signature.SigningTime.ToString("F"));
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the signature or filling controls is logged and the
                // form is closed.
                Log.Error("Сообщение об ошибке: {0}", ex);
                Close();
            }
        }

        /// <summary>
        /// Событие "Просмотр сертификата"
        /// </summary>
        private void btnCertificate_Click(object sender, EventArgs e)
        {
            // The certificate is resolved afresh on each click; if none is found, the click does
            // nothing.
            if (m_signature.KeyInfo.Certificate == null)
                return;

            Utils.DisplayCertificate(m_signature.KeyInfo.Certificate, Handle);
        }

        /// <summary>
        /// Событие "Выбран элемент из списка"
        /// </summary>
        private void lvContent_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Every row that Load adds has two subitems, so index 2 exists. Clearing the selection
            // empties the box.
            if (lvContent.SelectedItems.Count > 0)
                edValue.Text = lvContent.SelectedItems[0].SubItems[2].Text;
            else
                edValue.Clear();
        }

        // Formats Hex String
        private static string FormatHexString(string hex)
        {
            // Inserts a space after every two characters; each insert lengthens the string by one,
            // so the next boundary is three characters on. "A1B2C3" becomes "A1 B2C3" at i = 2,
            // then "A1 B2 C3" at i = 5, and i = 8 reaches the new length of 8, so no trailing
            // space is added. An odd length such as "ABC" gives "AB C".
            for (int i = 2; i < hex.Length; i += 3)
            {
                hex = hex.Insert(i, " ");
            }

            return hex;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the dialog's controls with layout suspended and resumes layout at the end. btnOk
        /// is the accept button with DialogResult OK, and Load normally replaces lblStatus's
        /// initial text.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(SignedXmlUIForm));
            this.btnOk = new Button();
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.lblStatus = new Label();
            this.label3 = new Label();
            this.gbInfo = new GroupBox();
            this.btnCertificate = new Button();
            this.edTimeStamp = new TextBox();
            this.edName = new TextBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.pictureBox1 = new PictureBox();
            this.tabPage2 = new TabPage();
            this.edValue = new RichTextBox();
            this.label5 = new Label();
            this.lvContent = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.label4 = new Label();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.gbInfo.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(323, 415);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "ОК";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new Point(4, 5);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(394, 404);
            this.tabControl1.TabIndex = 1;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.lblStatus);
            this.tabPage1.Controls.Add(this.label3);
            this.tabPage1.Controls.Add(this.gbInfo);
            this.tabPage1.Controls.Add(this.pictureBox1);
            this.tabPage1.Location = new Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new Padding(3);
            this.tabPage1.Size = new Size(386, 378);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Общие";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new Point(54, 34);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(326, 29);
            this.lblStatus.TabIndex = 3;
            this.lblStatus.Text = "Эта электронная цифровая подпись действительна";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point,
                ((byte)(204)));
            this.label3.Location = new Point(54, 15);
            this.label3.Name = "label3";
            this.label3.Size = new Size(296, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Информация об электронной цифровой подписи";
            // 
            // gbInfo
            // 
            this.gbInfo.Controls.Add(this.btnCertificate);
            this.gbInfo.Controls.Add(this.edTimeStamp);
            this.gbInfo.Controls.Add(this.edName);
            this.gbInfo.Controls.Add(this.label2);
            this.gbInfo.Controls.Add(this.label1);
            this.gbInfo.Location = new Point(6, 66);
            this.gbInfo.Name = "gbInfo";
            this.gbInfo.Size = new Size(374, 125);
            this.gbInfo.TabIndex = 1;
            this.gbInfo.TabStop = false;
            this.gbInfo.Text = "Информация о подписавшем";
            // 
            // btnCertificate
            // 
            this.btnCertificate.AutoSize = true;
            this.btnCertificate.Enabled = false;
            this.btnCertificate.Location = new Point(231, 86);
            this.btnCertificate.Name = "btnCertificate";
            this.btnCertificate.Size = new Size(137, 23);
            this.btnCertificate.TabIndex = 4;
            this.btnCertificate.Text = "Просмотр сертификата";
            this.btnCertificate.UseVisualStyleBackColor = true;
            this.btnCertificate.Click += new EventHandler(this.btnCertificate_Click);
            // 
            // edTimeStamp
            // 
            this.edTimeStamp.BackColor = SystemColors.Window;
            this.edTimeStamp.Location = new Point(127, 48);
            this.edTimeStamp.Name = "edTimeStamp";
            this.edTimeStamp.ReadOnly = true;
            this.edTimeStamp.Size = new Size(241, 20);
            this.edTimeStamp.TabIndex = 3;
            // 
            // edName
            // 
            this.edName.BackColor = SystemColors.Window;
            this.edName.Location = new Point(127, 22);
            this.edName.Name = "edName";
            this.edName.ReadOnly = true;
            this.edName.Size = new Size(241, 20);
            this.edName.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(15, 51);
            this.label2.Name = "label2";
            this.label2.Size = new Size(106, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Время подписания:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(15, 25);
            this.label1.Name = "label1";
            this.label1.Size = new Size(32, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Имя:";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new Point(6, 15);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(32, 32);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.edValue);
            this.tabPage2.Controls.Add(this.label5);
            this.tabPage2.Controls.Add(this.lvContent);
            this.tabPage2.Controls.Add(this.label4);
            this.tabPage2.Location = new Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(386, 378);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Дополнительно";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // edValue
            // 
            this.edValue.BackColor = SystemColors.Window;
            this.edValue.Font = new Font("Courier New", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.edValue.Location = new Point(17, 248);
            this.edValue.Name = "edValue";
            this.edValue.ReadOnly = true;
            this.edValue.Size = new Size(356, 115);
            this.edValue.TabIndex = 4;
            this.edValue.Text = "";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(14, 232);
            this.label5.Name = "label5";
            this.label5.Size = new Size(58, 13);
            this.label5.TabIndex = 3;
            this.label5.Text = "Значение:";
            // 
            // lvContent
            // 
            this.lvContent.Columns.AddRange(new ColumnHeader[] {
                this.columnHeader1,
                this.columnHeader2});
            this.lvContent.FullRowSelect = true;
            this.lvContent.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvContent.Location = new Point(17, 28);
            this.lvContent.Name = "lvContent";
            this.lvContent.ShowItemToolTips = true;
            this.lvContent.Size = new Size(356, 190);
            this.lvContent.TabIndex = 1;
            this.lvContent.UseCompatibleStateImageBehavior = false;
            this.lvContent.View = View.Details;
            this.lvContent.SelectedIndexChanged +=
                new EventHandler(this.lvContent_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Поле";
            this.columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Значение";
            this.columnHeader2.Width = 202;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(14, 12);
            this.label4.Name = "label4";
            this.label4.Size = new Size(91, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Состав подписи:";
            // 
            // SignedXmlUIForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(403, 450);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SignedXmlUIForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Состав электронной цифровой подписи";
            this.Load += new EventHandler(this.SignedXmlUIForm_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.gbInfo.ResumeLayout(false);
            this.gbInfo.PerformLayout();
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
