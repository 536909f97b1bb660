/*
 * Modal dialog for picking one crypto container from a list that the caller fills before showing
 * and reads after it closes. The OK and Cancel buttons carry dialog results, so the form closes
 * itself and reports the choice through DialogResult without click handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxriVan
{
    /// <summary>
    /// Выбор криптоконтейнера. Список lbContainers заполняет и читает вызывающий код.
    /// </summary>
    class ContainerSelectForm : Form
    {
        /// <summary>
        /// Internal rather than private so the caller can add container names and read SelectedItem
        /// from outside the form.
        /// </summary>
        internal ListBox lbContainers;
        private Button btnOk;
        private Button btnCancel;

        public ContainerSelectForm()
        {
            this.lbContainers = new ListBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            // 
            // lbContainers
            // 
            this.lbContainers.Location = new Point(12, 12);
            this.lbContainers.Name = "lbContainers";
            this.lbContainers.Size = new Size(360, 160);
            this.lbContainers.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = DialogResult.OK;
            this.btnOk.Location = new Point(216, 182);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "ОК";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(297, 182);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Отмена";
            // 
            // ContainerSelectForm
            // 
            this.AcceptButton = this.btnOk;
            // Escape presses btnCancel and, with AcceptButton set above, Enter presses btnOk; a
            // button with a DialogResult closes a modal form and ShowDialog returns that value.
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(384, 217);
            this.Controls.Add(this.lbContainers);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ContainerSelectForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Выбор криптоконтейнера";
        }

        /// <summary>
        /// Первый контейнер выбран заранее, так что ОК всегда возвращает выбранный элемент.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // With an empty list nothing is selected, SelectedIndex stays -1, and OK closes the
            // form with no item chosen.
            if (lbContainers.Items.Count > 0)
                lbContainers.SelectedIndex = 0;
            base.OnLoad(e);
        }
    }
}
