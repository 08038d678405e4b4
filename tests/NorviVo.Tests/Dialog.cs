using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// The contract dialog worked as a user works it. ClassEClientJob1 runs job code 1 or 2, which
    /// shows FormEbicsContract1 as the host's job does; a WinForms timer on the dialog's thread
    /// enters partner, user, version and the bank stand-in's port under bank "98", clicks the given
    /// buttons in turn, answers each message box with Yes or OK, accepts the bank's keys and, for
    /// H3K, picks the certificate, its private key file and pass phrase.
    /// </summary>
    sealed class Dialog
    {
        internal const string PartnerId = "PARTNER1", UserId = "USER1";
        static readonly string BinDir = Path.GetDirectoryName(typeof(Dialog).Assembly.Location);

        readonly Bank bank;
        readonly Queue<string> buttons;
        readonly string cer, p12, passPhrase;
        bool entered, clicking;

        /// <summary>The captions of the message boxes the dialog showed, in order.</summary>
        internal readonly List<string> Messages = new List<string>();

        /// <summary>The host's result lines (swox stand-in) after the dialog closed.</summary>
        internal string[] Results { get; private set; }

        Dialog(Bank bank, string[] buttons, string cer, string p12, string passPhrase)
        {
            this.bank = bank;
            this.buttons = new Queue<string>(buttons);
            this.cer = cer;
            this.p12 = p12;
            this.passPhrase = passPhrase;
        }

        internal static Dialog Run(int jobCode, string dbDir, Bank bank, string[] buttons, string cer = null, string p12 = null, string passPhrase = null)
        {
            var dialog = new Dialog(bank, buttons, cer, p12, passPhrase);
            string results = Path.Combine(dbDir, "swox.results.txt");
            File.Delete(results);
            Environment.SetEnvironmentVariable("SWOX_RESULTS", results);
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        timer.Tick += (s, e) => dialog.Tick();
                        timer.Start();
                        new ClassEClientJob1(1, jobCode, "", "", "", "", 0, dbDir, dbDir, "", BinDir).Execute(true, true, 0);
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(120000), "The contract dialog did not close. Messages: " + string.Join(" | ", dialog.Messages));
            Assert.Null(error);
            dialog.Results = File.Exists(results) ? File.ReadAllLines(results) : new string[0];
            return dialog;
        }

        /// <summary>Code 1 from a new contract: INI, HIA, key letter, HPB, the bank's keys accepted, OK.</summary>
        internal static Dialog ToState5(string dbDir, Bank bank)
        {
            return Run(1, dbDir, bank, new[] { "buttonSendIniMsg", "buttonSendHiaMsg", "buttonCreateKeyFileLetter", "buttonSendHpb", "buttonShowBankkeys", "buttonOK" });
        }

        /// <summary>The init state stored in the contract file.</summary>
        internal static int State(string dbDir)
        {
            var c = new ClassClientConfiguration(Path.Combine(dbDir, "SELLAZA.Ebics.001"));
            c.LoadConfigData();
            string s;
            int port, state;
            c.GetContractParameters(out s, out s, out s, out s, out port, out s, out s, out s, out state, out s);
            return state;
        }

        static T Field<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        void Tick()
        {
            Form top = Application.OpenForms.Cast<Form>().Last();
            var contractForm = top as FormEbicsContract1;
            if (contractForm != null)
            {
                if (!clicking && buttons.Count > 0)
                {
                    ClickNext(contractForm);
                }
            }
            else if (top is FormBankKeys)
            {
                // Akzeptieren while it is enabled, then Schliessen
                AllControls(top).OfType<Button>().First(b => b.Enabled).PerformClick();
            }
            else if (top is FormDisplayCertDetails1)
            {
                Field<TextBox>(top, "textBoxPrivateKeyFile").Text = p12;
                Field<TextBox>(top, "textBoxPwd").Text = passPhrase;
                Field<Button>(top, "buttonOK").PerformClick();
            }
            else if (AllControls(top).OfType<ComboBox>().Any(c => c.DropDownStyle == ComboBoxStyle.DropDown))
            {
                // the certificate's file dialog: the file name, then Open
                AllControls(top).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = cer;
                top.AcceptButton.PerformClick();
            }
            else
            {
                Messages.Add(top.Text);
                // Yes or OK, the first button
                AllControls(top).OfType<Button>().First().PerformClick();
            }
        }

        static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in AllControls(c))
                {
                    yield return d;
                }
            }
        }

        void ClickNext(FormEbicsContract1 form)
        {
            if (!entered)
            {
                Field<TextBox>(form, "textBoxPartnerID").Text = PartnerId;
                Field<TextBox>(form, "textBoxUserId").Text = UserId;
                Field<TextBox>(form, "textBoxPort").Text = bank.Port.ToString();
                Field<ComboBox>(form, "comboBoxEbicsVersion").SelectedIndex = 1;
                entered = true;
            }
            Button button = Field<Button>(form, buttons.Dequeue());
            clicking = true;
            // posted, so that the timer goes on ticking in the message boxes the click opens
            form.BeginInvoke((Action)(() =>
            {
                button.PerformClick();
                clicking = false;
            }));
        }
    }
}
