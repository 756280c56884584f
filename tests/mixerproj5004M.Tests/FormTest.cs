/*
 * Base class for the UI tests in this project: each test instance starts the device listener on
 * one port read from app settings and shows the main form, and Dispose closes the form before
 * stopping the device. Helpers reach the form's private fields and methods by reflection. They
 * simulate input by invoking a control's protected On-event method. They wrap each action in a
 * timer that closes any other open form with a chosen result and captures its text. Parallel runs
 * are switched off because every test binds the same static port and shares Application.OpenForms.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using mixerdev5004M.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mixerproj5004M.Tests
{
    /// <summary>
    /// Each test gets a fresh stand-in device on the configured loopback port and the real form, shown.
    /// </summary>
    public abstract class FormTest : IDisposable
    {
        /// <summary>
        /// Read once for the whole run; int.Parse throws when the DevicePort setting is missing or
        /// not a number.
        /// </summary>
        protected static readonly int Port = int.Parse(ConfigurationManager.AppSettings["DevicePort"]);
        protected readonly MX5004MDevice Device = new MX5004MDevice();
        protected readonly FormMX5004MMain Form = new FormMX5004MMain();

        protected FormTest()
        {
            // The device listens before the form is shown, so it is already up when the form
            // appears.
            Device.Start(Port);
            Form.Show();
        }

        public void Dispose()
        {
            Form.Dispose();
            Device.Stop();
        }

        protected T Get<T>(string name)
        {
            // Only private instance fields are found; an unknown name makes GetField return null
            // and GetValue throw, and a wrong T throws InvalidCastException.
            return (T)typeof(FormMX5004MMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>Calls a control's protected On&lt;event&gt; method, as the control does for user input.</summary>
        protected static void Raise(object control, string evt, EventArgs e)
        {
            MethodInfo on = null;
            // Walks from the control's own type up its base types, first asking for an overload
            // taking the exact argument type, then one taking plain EventArgs.
            for (Type t = control.GetType(); on == null; t = t.BaseType)
                on = t.GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)
                    ?? t.GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(EventArgs) }, null);
            on.Invoke(control, new object[] { e });
        }

        /// <summary>Runs act; answers any message box it opens and returns its text (null when none opened).</summary>
        protected string Answer(Action act, DialogResult answer = DialogResult.OK)
        {
            string text = null;
            // A Windows Forms timer ticks through the message loop, and a modal dialog runs its
            // own loop, so the handler fires while act is still blocked inside the dialog.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // The list is copied first because setting DialogResult closes the dialog and
                    // changes OpenForms during the loop; with several dialogs, the last one's text
                    // is kept.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList())
                    {
                        // When the dialog type has a private msgbox_text field, its value is
                        // returned; otherwise the window caption is.
                        FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        text = message != null ? (string)message.GetValue(dialog) : dialog.Text;
                        // Setting DialogResult on a modal form closes it and makes the pending
                        // ShowDialog return this value.
                        dialog.DialogResult = answer;
                    }
                };
                timer.Start();
                // Runs synchronously; disposing the timer afterwards stops ticks from reaching
                // later actions.
                act();
            }
            return text;
        }

        protected string Click(string name, DialogResult answer = DialogResult.OK)
        {
            return Answer(() => Raise(Get<Control>(name), "Click", EventArgs.Empty), answer);
        }

        protected string Call(string method, params object[] args)
        {
            // The lookup is by name alone, so an overloaded method name would throw
            // AmbiguousMatchException.
            return Answer(() => typeof(FormMX5004MMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args));
        }

        protected void Connect()
        {
            // Connecting must open no message box and leave the caption ending in "Connected".
            Assert.Null(Click("pictureBoxConnectState"));
            Assert.EndsWith("Connected", Form.Text);
        }

        protected void Commit(string combo, int index)
        {
            ComboBox box = Get<ComboBox>(combo);
            // Setting SelectedIndex in code does not raise SelectionChangeCommitted, which only
            // user input fires, so it is raised explicitly.
            box.SelectedIndex = index;
            Raise(box, "SelectionChangeCommitted", EventArgs.Empty);
        }
    }
}
