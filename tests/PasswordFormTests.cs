/*
 * Answers the library's password dialogs from a timer, so medium authentication, signing and
 * sending run without anyone typing. Tests load the shared bank contact, then check the texts the
 * dialogs showed and the state the contact ends in.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace Galvira.EBICS.Tests
{
	[Collection("Bank")]
	public class PasswordFormTests
	{
		private Bank m_aBank;
		private List<string> m_vsMessages = new List<string>();

		public PasswordFormTests(Bank aBank)
		{
			m_aBank = aBank;
		}

		/// <summary>
		/// Answers every password dialog that opens: types the next password and presses OK, or
		/// presses Cancel for null.
		/// </summary>
		private void _Answer(params string[] vsPasswords)
		{
			// Every 50 ms, the first open form gets the next answer. Its first control's text is
			// logged, the second control takes the password, and the third or fourth control is
			// clicked. The timer stops after the last answer, so any later dialog stays open.
			Queue<string> vsQueue = new Queue<string>(vsPasswords);
			Timer aTimer = new Timer();
			aTimer.Interval = 50;
			aTimer.Tick += delegate {
				if (Application.OpenForms.Count == 0) return;
				Form aForm = Application.OpenForms[0];
				m_vsMessages.Add(aForm.Controls[0].Text);
				string sPassword = vsQueue.Dequeue();
				if (vsQueue.Count == 0) aTimer.Stop();
				aForm.Controls[1].Text = sPassword;
				((Button) aForm.Controls[(sPassword != null) ? 2 : 3]).PerformClick();
			};
			aTimer.Start();
		}

		private EbicsContact _Contact()
		{
			EbicsContact aContact = new EbicsContact();
			aContact.Load(m_aBank.Contact, EbicsVersion.H003);
			return aContact;
		}

		private static EbicsOrder _Upload()
		{
			EbicsOrder aOrder = new EbicsOrder();
			aOrder.Upload = true;
			aOrder.OrderType = "CCT";
			aOrder.OrderAttribute = "OZHNN";
			aOrder.OrderData = new EbicsDataBuffer(new byte[] { 1, 2, 3 });
			return aOrder;
		}

		[Fact]
		public void AuthenticateAsksAgainAfterWrongPassword()
		{
			EbicsContact aContact = _Contact();
			// The wrong answer reopens the dialog, whose label then holds the error text. "secret"
			// succeeds, and null cancels the second call, which returns null.
			_Answer("wrong", "secret", null);
			IEbicsSecurityMedium aMedium = aContact.AuthenticateSecurityMedium();
			Assert.Equal(EbicsSecurityMediumState.Authenticated, aMedium.State);
			Assert.Equal("Key file " + aContact.SecurityMediumID + ": wrong password", m_vsMessages[1]);
			Assert.Null(aContact.AuthenticateSecurityMedium());
		}

		[Fact]
		public void SignAndSendThroughDialog()
		{
			EbicsContact aContact = _Contact();
			EbicsOrder aOrder = _Upload();
			// Two answers, used by Sign and by Send.
			_Answer("secret", "secret");
			aContact.Sign(aOrder);
			Assert.Single(aOrder.OrderSignatures);
			Assert.Equal(EbicsErrorClass.NoError, aContact.Send(aOrder));
			Assert.Equal("000000", aOrder.BusinessReturnCode.ReturnCode);
		}

		[Fact]
		public void InternalizedKeysSendWithVoidMedium()
		{
			EbicsContact aContact = _Contact();
			_Answer("secret", "secret");
			// Afterwards the contact uses a void medium with SecurityMedium 0400. Send then
			// succeeds with no answers left in the queue.
			aContact.InternalizeKeyFile();
			Assert.Equal(EbicsSecurityMediumType.Void, aContact.SecurityMediumType);
			Assert.Equal("0400", aContact.SecurityMedium);
			EbicsOrder aOrder = _Upload();
			Assert.Equal(EbicsErrorClass.NoError, aContact.Send(aOrder));
			Assert.Equal("000000", aOrder.TechnicalReturnCode.ReturnCode);
		}
	}
}
