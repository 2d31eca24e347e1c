using System;
using System.Drawing;
using System.Windows.Forms;

namespace Galvira.EBICS
{
	/// <summary>
	/// Asks for the password of a contact's security medium and authenticates the medium with it.
	/// </summary>

	public class EbicsPasswordForm : Form
	{
		private Label m_aMessage = new Label();
		private TextBox m_aPassword = new TextBox();
		private Button m_aOK = new Button();
		private Button m_aCancel = new Button();
		private EbicsContact m_aContact;
		private IEbicsSecurityMedium m_aSecurityMedium;

		public EbicsPasswordForm()
		{
			Text = "EBICS";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(340, 110);
			m_aMessage.SetBounds(10, 10, 320, 34);
			m_aPassword.SetBounds(10, 48, 320, 20);
			m_aPassword.UseSystemPasswordChar = true;
			m_aOK.SetBounds(174, 78, 75, 23);
			m_aOK.Text = "OK";
			m_aOK.Click += new EventHandler(_OK_Click);
			m_aCancel.SetBounds(255, 78, 75, 23);
			m_aCancel.Text = "Cancel";
			m_aCancel.DialogResult = DialogResult.Cancel;
			Controls.AddRange(new Control[] { m_aMessage, m_aPassword, m_aOK, m_aCancel });
			AcceptButton = m_aOK;
			CancelButton = m_aCancel;
		}

		/// <summary>
		/// Select the contact's medium and ask for its password until it authenticates the medium
		/// or the user cancels.
		/// </summary>
		/// <returns>The password, or null when the medium is not found or the user cancelled.</returns>
		public string Authenticate(IWin32Window aOwner, EbicsContact aContact, IEbicsSecurityMedium aSecurityMedium)
		{
			m_aContact = aContact;
			m_aSecurityMedium = aSecurityMedium;
			if (!aSecurityMedium.Select(aContact.SecurityMediumID)) {
				MessageBox.Show(aOwner, _GetErrorText(), Text);
				return null;
			}
			m_aMessage.Text = "Password for " + aContact + ":";
			return (ShowDialog(aOwner) == DialogResult.OK) ? m_aPassword.Text : null;
		}

		private void _OK_Click(object sender, EventArgs e)
		{
			if (m_aSecurityMedium.Authenticate(m_aPassword.Text)) {
				DialogResult = DialogResult.OK;
				return;
			}
			m_aMessage.Text = _GetErrorText();
			m_aPassword.Text = "";
			m_aPassword.Focus();
		}

		private string _GetErrorText()
		{
			return EbicsSecurityMediumError.GetErrorText(m_aContact.SecurityMediumType, m_aContact.SecurityMediumID, m_aSecurityMedium.LastError);
		}
	}
}
