/*
 * Drives the FilterReg dialog through its controls, found by name, and checks what it writes to
 * two places: the text store named by FPC_STORE and the registry settings. Xunit builds a new
 * instance for each test. The field initializer gives each test its own store, which names Main in
 * [Server] and has an empty [Enterprise] and arrays Main and Branch. The constructor then empties
 * the settings key. Apply checks a scope, clicks Apply and returns the message box text while a
 * timer closes the box. Lines pulls one section's filter or ref lines back out of the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ISAConfiguration.Tests
{
    public class FilterRegTests
    {
        /// <summary>
        /// Lines matches this text exactly after "key = ", letter case included.
        /// </summary>
        private const string Filter = "{EC88B6F5-7AE3-4c17-9C60-9C17B7020DAA}";
        /// <summary>
        /// Branch shows whether a scope reaches only the containing array Main or every array;
        /// after unregistering, the file must equal this text again.
        /// </summary>
        private const string TwoArrays = "[Server]\narray = Main\n[Enterprise]\n[Array Main]\n[Array Branch]\n";
        /// <summary>
        /// The scope buttons, in the order of FilterRegistrationType's members after NotRegistered.
        /// </summary>
        private static readonly string[] Scopes = { "rbSingle", "rbEnterprise", "rbMember", "rbConfMember" };
        /// <summary>
        /// Runs before the constructor body, so FPC_STORE already points at this test's file when
        /// the dialog starts.
        /// </summary>
        private string store = Fresh.Store(TwoArrays);

        public FilterRegTests()
        {
            // With the key emptied, the dialog starts in Register mode.
            Fresh.Registry();
        }

        private static FilterReg Start()
        {
            FilterReg form = new FilterReg();
            // Shown modelessly so the test can keep driving it; callers close it unless a click
            // disposes it.
            form.Show();
            return form;
        }

        /// <summary>
        /// Checks the scope button, clicks Apply and returns the text of the message box, which a
        /// timer closes.
        /// </summary>
        private static string Apply(string scope)
        {
            FilterReg form = Start();
            ((RadioButton)form.Controls[scope]).Checked = true;
            // Set by the timer's handler, which ticks on the UI thread while the message box's
            // modal loop pumps messages.
            string shown = null;
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // Takes the first open form shown modally to be the message box raised by the
                    // click.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (box != null)
                    {
                        // The box exposes no public text property, so its private msgbox_text
                        // field is read; if that field is absent, GetField returns null and
                        // GetValue throws.
                        shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        // Closing the box ends its modal loop, so PerformClick can return.
                        box.Close();
                    }
                };
                // Started before the click because PerformClick does not return until the box is
                // closed.
                timer.Start();
                ((Button)form.Controls["btnApply"]).PerformClick();
            }
            // Whatever the outcome, Apply is expected to close and dispose the dialog after its
            // message.
            Assert.True(form.IsDisposed);
            // Null if no modal form appeared before the click returned.
            return shown;
        }

        /// <summary>
        /// The section's lines that carry the filter, e.g. Lines("Array Main", "filter").
        /// </summary>
        private string[] Lines(string section, string key)
        {
            string text = File.ReadAllText(store);
            // Captures the lines after the header up to the next line that starts with '['; an
            // empty line also ends the capture, and each captured line must end in \n.
            Match body = Regex.Match(text, @"\[" + section + @"\]\n((?:[^\[].*\n)*)");
            // The section name is the failure message if the header is missing.
            Assert.True(body.Success, section);
            // Keeps lines with this key and GUID; the caller compares any fields after the GUID.
            return body.Groups[1].Value.Split('\n').Where(l => l.StartsWith(key + " = " + Filter)).ToArray();
        }

        /// <summary>
        /// Fields expected after the GUID, joined by " | " as the store writes them: name, path,
        /// priority, direction, description, vendor, version, enabled.
        /// </summary>
        private const string Registered = " | PINsafe Authentication Filter | PINsafeISAFilter.dll | fpcFilter_PriorityAboveNormal | fpcFilter_Inbound"
            + " | Enables PINsafe OWA forms-based authentication for MS ISA Server 2006 | Renneno Secure Limited | 1.2.1.3 | True";

        [Fact]
        public void StartShowsRegisterModeOrLocksTheStoredScope()
        {
            // With no stored type, registration is offered with the first scope checked and every
            // scope selectable.
            FilterReg form = Start();
            Assert.Equal("Register", form.Controls["btnApply"].Text);
            Assert.True(((RadioButton)form.Controls["rbSingle"]).Checked);
            Assert.All(Scopes, s => Assert.True(form.Controls[s].Enabled));
            form.Close();

            // With a stored type, the next start offers to unregister, checks that type's button
            // and locks every scope.
            new Settings { RegType = FilterRegistrationType.ArrayMember }.SaveSettings();
            form = Start();
            Assert.Equal("Unregister", form.Controls["btnApply"].Text);
            Assert.True(((RadioButton)form.Controls["rbMember"]).Checked);
            Assert.All(Scopes, s => Assert.False(form.Controls[s].Enabled));
            form.Close();
        }

        [Fact]
        public void RegisterSingleAddsTheFilterToTheContainingArray()
        {
            // The single scope writes the filter only to Main, the array that [Server] names.
            Assert.Equal("Filter registered", Apply("rbSingle"));
            Assert.Equal(new[] { "filter = " + Filter + Registered }, Lines("Array Main", "filter"));
            Assert.Empty(Lines("Array Branch", "filter"));
            Assert.Empty(Lines("Enterprise", "filter"));
            Assert.Equal(FilterRegistrationType.Single, new Settings().RegType);

            // The settings are cleared but the store still holds the filter, so the add meets a
            // duplicate GUID; a message reports this and no second line appears.
            Fresh.Registry();
            Assert.Equal("Filter already registered", Apply("rbSingle"));
            Assert.Single(Lines("Array Main", "filter"));
        }

        [Fact]
        public void RegisterOnConfigurationStorageAddsTheFilterToTheEnterpriseAndEveryArray()
        {
            // The configuration storage scope writes to the enterprise and to each array, Main and
            // Branch alike.
            Assert.Equal("Filter registered", Apply("rbEnterprise"));
            Assert.Single(Lines("Enterprise", "filter"));
            Assert.Equal(new[] { "filter = " + Filter + Registered }, Lines("Array Main", "filter"));
            Assert.Single(Lines("Array Branch", "filter"));
            Assert.Equal(FilterRegistrationType.ConfigurationStore, new Settings().RegType);

            Fresh.Registry();
            // With no array sections, this scope reports failure and nothing is stored in the
            // settings.
            store = Fresh.Store("[Enterprise]\n");
            Assert.StartsWith("No arrays found", Apply("rbEnterprise"));
            Assert.Equal(FilterRegistrationType.NotRegistered, new Settings().RegType);
        }

        [Fact]
        public void RegisterOnArrayMemberAddsAReferenceToTheServer()
        {
            // The array member scope adds only a reference with include status in [Server].
            Assert.Equal("Filter registered", Apply("rbMember"));
            Assert.Equal(new[] { "ref = " + Filter + " | fpcInclude" }, Lines("Server", "ref"));
            Assert.Empty(Lines("Array Main", "filter"));
            Assert.Equal(FilterRegistrationType.ArrayMember, new Settings().RegType);
        }

        [Fact]
        public void RegisterOnConfigurationStorageAndMemberDoesBoth()
        {
            // The combined scope writes the reference, the enterprise filter and each array's
            // filter, each once.
            Assert.Equal("Filter registered", Apply("rbConfMember"));
            Assert.Single(Lines("Server", "ref"));
            Assert.Single(Lines("Enterprise", "filter"));
            Assert.Single(Lines("Array Branch", "filter"));
            Assert.Equal(FilterRegistrationType.ConfigAndArray, new Settings().RegType);
        }

        [Fact]
        public void UnregisterRemovesTheFilterEverywhereAndTheNextStartRegisters()
        {
            // The stored ConfigAndArray makes the second Apply unregister.
            Apply("rbConfMember");
            Assert.Equal("Filter unregistered", Apply("rbConfMember"));
            // Every added line is removed and no section is moved, so the text equals what was
            // first written.
            Assert.Equal(TwoArrays, File.ReadAllText(store));

            // A successful unregister leaves settings from which the next start offers Register.
            FilterReg form = Start();
            Assert.Equal("Register", form.Controls["btnApply"].Text);
            form.Close();
        }

        [Fact]
        public void CancelAndEscapeCloseTheDialogAndChangeNothing()
        {
            // Cancel must close the dialog without applying the checked scope.
            FilterReg form = Start();
            ((RadioButton)form.Controls["rbEnterprise"]).Checked = true;
            ((Button)form.Controls["btnCancel"]).PerformClick();
            Assert.True(form.IsDisposed);

            form = Start();
            // A WM_KEYDOWN (0x100) for Escape, addressed to the form.
            Message escape = Message.Create(form.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            // True means the key was consumed before reaching the button; the form must then be
            // disposed.
            Assert.True(form.Controls["btnApply"].PreProcessMessage(ref escape));
            Assert.True(form.IsDisposed);
            // Neither way of closing touched the store or the settings.
            Assert.Equal(TwoArrays, File.ReadAllText(store));
            Assert.Equal(FilterRegistrationType.NotRegistered, new Settings().RegType);
        }

        [Fact]
        public void RegisterWithoutIsaServerReportsIt()
        {
            // Without FPC_STORE, creating FPCClass throws the class-not-registered COM error, and
            // the dialog's message reports it.
            Environment.SetEnvironmentVariable("FPC_STORE", null);
            Assert.StartsWith("ISA Server not found", Apply("rbSingle"));
        }
    }
}
