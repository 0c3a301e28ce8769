using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace PeatTestApp
{
    /// <summary>
    /// Summary description for BaseForm.
    /// </summary>
    public class BaseForm : System.Windows.Forms.Form
    {
        
        #region Constructor

        public BaseForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BaseForm));
            this.SuspendLayout();
            // 
            // BaseForm
            // 
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.HelpButton = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.ico")));
            this.MaximizeBox = false;
            this.Name = "BaseForm";
            this.ShowInTaskbar = false;
            this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.BaseForm_HelpButtonClicked);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.BaseForm_HelpRequested);
            this.ResumeLayout(false);

        }

        #endregion Constructor

        #region Protected Methods

        /// <summary>
        /// Marks the help request for the window as handled.
        /// </summary>
        protected virtual void BaseForm_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            if (hlpevent != null) hlpevent.Handled = true;
        }

        /// <summary>
        /// Displays the help topic for this window.
        /// </summary>
        protected virtual void BaseForm_HelpButtonClicked(object sender, CancelEventArgs e)
        {
            // Passing null arguments relies on BaseForm_HelpRequested tolerating null, so
            // overrides must keep that null check.
            BaseForm_HelpRequested(null, null);
            // Cancelling the event keeps the form from entering context-help mode with the
            // question-mark cursor.
            if (e != null) e.Cancel = true;
        }

        public virtual void Disposer()
        {
            // Dispose(true) releases managed resources as well as the window handle.
            this.Dispose(true);
        }

        #endregion Protected Methods

        #region Public Methods

        /// <summary>
        /// One font for every dialog shown, so repeated calls do not create a new font each time.
        /// </summary>
        private static readonly Font my_font = new Font("Tahoma", 8.25F);

        /// <summary>
        /// Must override/wrap this function to set the Form.Font so this class is
        /// independent of the VisualStudio Designer Resource that sets the Font name and size.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            this.Font = my_font;

            // `new` hides Form.ShowDialog rather than overriding it, so the Tahoma font is applied
            // only when the call is made through a BaseForm-typed reference.
            return base.ShowDialog();
        }

        #endregion Public Methods

    }
}
