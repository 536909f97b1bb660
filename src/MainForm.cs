/*
 * Ties the HTTP service's lifetime to the window and runs the service's UI work on the UI thread.
 * Load starts the server and then the timer, and FormClosed stops them in reverse order. Each tick
 * takes SeldarexHelper.SignLock without waiting, drains every queued task, and hands signing tasks
 * to SignAndSave, which reports back through the same queue. The provider list reads and writes
 * SeldarexHelper.Settings.PreferredProvider directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace IxriVan
{
    /// <summary>
    /// Главное окно. Пока оно открыто, работает HTTP-сервис; таймер разбирает очередь задач
    /// SeldarexHelper: сообщения попадают в журнал, подписанные документы сохраняются в файл.
    /// </summary>
    class MainForm : Form
    {
        private SeldarexHttpServer server = new SeldarexHttpServer();
        private ComboBox cbProvider;
        private ListBox lbLog;
        private Label label1;
        private Timer timer;

        public MainForm()
        {
            this.label1 = new Label();
            this.cbProvider = new ComboBox();
            this.lbLog = new ListBox();
            this.timer = new Timer();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "Криптопровайдер:";
            // 
            // cbProvider
            // 
            this.cbProvider.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbProvider.Items.AddRange(new object[] {
                SeldarexHelper.PROV_AVEST_BIGN_TYPE_NAME,
                SeldarexHelper.PROV_AVEST_BEL_PRO_TYPE_NAME});
            this.cbProvider.Location = new Point(130, 12);
            this.cbProvider.Name = "cbProvider";
            this.cbProvider.Size = new Size(250, 21);
            // Index 0 stands for PROV_AVBIGN, and any other preferred value shows as index 1; the
            // handler is attached after this, so setting the index here does not write the setting
            // back.
            this.cbProvider.SelectedIndex = SeldarexHelper.Settings.PreferredProvider == AppSettings.PROV_AVBIGN ? 0 : 1;
            this.cbProvider.SelectedIndexChanged += new EventHandler(this.cbProvider_SelectedIndexChanged);
            // 
            // lbLog
            // 
            this.lbLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lbLog.HorizontalScrollbar = true;
            this.lbLog.IntegralHeight = false;
            this.lbLog.Location = new Point(12, 42);
            this.lbLog.Name = "lbLog";
            this.lbLog.Size = new Size(600, 330);
            // 
            // timer
            // 
            this.timer.Interval = 200;
            // Queued tasks wait up to 200 ms before the window picks them up.
            this.timer.Tick += new EventHandler(this.timer_Tick);
            // 
            // MainForm
            // 
            this.ClientSize = new Size(624, 384);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cbProvider);
            this.Controls.Add(this.lbLog);
            this.Name = "MainForm";
            this.Text = "IxriVan v" + Application.ProductVersion;
            this.Load += new EventHandler(this.MainForm_Load);
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            server.Start();
            timer.Start();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer is stopped first so that no new tick starts while the server shuts down.
            timer.Stop();
            server.Stop();
        }

        private void cbProvider_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Maps back the same way the constructor does: index 0 to PROV_AVBIGN, index 1 to
            // PROV_AVPASS.
            SeldarexHelper.Settings.PreferredProvider = cbProvider.SelectedIndex == 0 ? AppSettings.PROV_AVBIGN : AppSettings.PROV_AVPASS;
        }

        /// <summary>
        /// Пока поток HTTP-сервиса подписывает (SeldarexHelper.SignLock занят), тик пропускается и журнал
        /// не трогается: сообщения разберёт следующий тик. Диалоги подписи и сохранения модальны, поэтому
        /// таймер на это время остановлен, а SignLock удерживается, чтобы сервис не начал подпись.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            if (!System.Threading.Monitor.TryEnter(SeldarexHelper.SignLock))
                return;
            timer.Stop();
            try
            {
                SeldarexHttpUiTask task;
                // Runs until GetTask returns null, so a single tick also handles messages that
                // SignAndSave queues during this same loop.
                while ((task = SeldarexHelper.GetTask()) != null)
                {
                    // Items.Add returns the new item's index, and making that index TopIndex
                    // scrolls the log to the latest line.
                    if (task.Kind == UiTaskKind.LogMessage)
                        lbLog.TopIndex = lbLog.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + task.Message);
                    else if (task.Kind == UiTaskKind.SignAndSave)
                        SignAndSave(task);
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(SeldarexHelper.SignLock);
                // Runs even if a task throws, so the lock is always released and the timer
                // resumes.
                timer.Start();
            }
        }

        /// <summary>
        /// Подписывает XML задачи (или скачанный по XmlUrl) и предлагает сохранить его под именем из
        /// Filename. Отмена диалога ничего не записывает.
        /// </summary>
        private void SignAndSave(SeldarexHttpUiTask task)
        {
            string xml;
            try
            {
                // Inline XML takes priority; XmlUrl is downloaded only when Xml is null.
                xml = task.Xml ?? SeldarexHelper.DownloadFile(task.XmlUrl);
                // A false result ends the task with no message and no save dialog.
                if (!SeldarexHelper.Sign(ref xml))
                    return;
            }
            catch (SeldarexException ex)
            {
                // Errors go back through the queue as log tasks, and the loop in timer_Tick picks
                // them up before the tick ends.
                SeldarexHelper.AddMessageTask("Ошибка при вычислении цифровой подписи. Подробности (SeldarexException): " + ex.Message);
                return;
            }
            catch (Exception ex)
            {
                SeldarexHelper.AddMessageTask("Ошибка при вычислении цифровой подписи. Возможно, не вставлен ключ для цифровой подписи или не установлено ПО Avest. Подробности (" + ex.GetType().Name + "): " + ex.Message);
                return;
            }

            // A null filename becomes empty, so the dialog opens with no suggested name.
            string filename = task.Filename ?? "";
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.FileName = filename.Substring(filename.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // Encoding.UTF8 writes a byte order mark before the text.
                File.WriteAllText(dialog.FileName, xml, Encoding.UTF8);
                SeldarexHelper.AddMessageTask("Подписанный XML-файл сохранён: " + dialog.FileName);
            }
        }
    }
}
