/*
 * Registers or removes an inbound web filter in the ISA Server configuration through its COM
 * administration objects, and offers this as a small dialog with one radio button per registration
 * scope. The constructor reads the stored registration type from settings. If nothing is
 * registered, the user picks a scope and the Apply button registers the filter. If something is
 * registered, the choices are locked and the same button unregisters. Each Register method walks
 * the object chain from an FPCClass root, sets a status message before every step and returns it
 * to the click handler, which shows it and, on success, saves the chosen type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Isa.Interop;
using System.Runtime.InteropServices;

namespace ISAConfiguration
{
    public class FilterReg : Form
    {
        /// <summary>
        /// The GUID here is the key for every Add, RemoveSpecified and Remove call in this class,
        /// so changing it makes Unregister look for a different entry than earlier registrations
        /// created.
        /// </summary>
        private const string x_wcsPINsafeISAFilterGuid = "{EC88B6F5-7AE3-4c17-9C60-9C17B7020DAA}";
        private const string x_wcsPINsafeISASchemeGuid = "{22F54A27-2FEF-4f1b-BDA6-C692F2911332}";
        private const string x_wcsPINsafeISAFilterName = "PINsafe Authentication Filter";
        private const string x_wcsPINsafeISAFilterRelativePath = "PINsafeISAFilter.dll";
        private const string x_wcsPINsafeISAFilterDescription = "Enables PINsafe OWA forms-based authentication for MS ISA Server 2006";
        private const string x_wcsPINsafeISAFilterVendor = "Renneno Secure Limited";
        private const string x_wcsPINsafeISAFilterVersion = "1.2.1.3";
        /// <summary>
        /// This is compared with COMException.ErrorCode after an Add call. A match is treated as an
        /// existing registration, not as an error.
        /// </summary>
        private const int HRESULT_ALREADY_EXISTS = unchecked((int)0x800700B7);
        private System.ComponentModel.IContainer components;
        private RadioButton rbSingle;
        private RadioButton rbEnterprise;
        private RadioButton rbMember;
        private Button btnApply;
        private Button btnCancel;
        private RadioButton rbConfMember;
        /// <summary>
        /// This holds the registration type that survives between runs. The constructor reads it to
        /// pick the initial view, and btnApply_Click reads it to choose between registering and
        /// unregistering.
        /// </summary>
        private readonly ISAConfiguration.Settings settings = new ISAConfiguration.Settings();

        /// <summary>
        /// The designer container is disposed only when disposing is true and it was created.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer builds the layout here. Both buttons carry a DialogResult and are set as
        /// AcceptButton and CancelButton, so Enter runs btnApply_Click and Escape runs
        /// btnCancel_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.rbSingle = new System.Windows.Forms.RadioButton();
            this.rbEnterprise = new System.Windows.Forms.RadioButton();
            this.rbMember = new System.Windows.Forms.RadioButton();
            this.btnApply = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.rbConfMember = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // rbSingle
            // 
            this.rbSingle.AutoSize = true;
            this.rbSingle.Location = new System.Drawing.Point(13, 13);
            this.rbSingle.Name = "rbSingle";
            this.rbSingle.Size = new System.Drawing.Size(130, 17);
            this.rbSingle.TabIndex = 0;
            this.rbSingle.TabStop = true;
            this.rbSingle.Text = "Register Single Server";
            this.rbSingle.UseVisualStyleBackColor = true;
            // 
            // rbEnterprise
            // 
            this.rbEnterprise.AutoSize = true;
            this.rbEnterprise.Location = new System.Drawing.Point(13, 37);
            this.rbEnterprise.Name = "rbEnterprise";
            this.rbEnterprise.Size = new System.Drawing.Size(184, 17);
            this.rbEnterprise.TabIndex = 1;
            this.rbEnterprise.TabStop = true;
            this.rbEnterprise.Text = "Register on Configuration Storage";
            this.rbEnterprise.UseVisualStyleBackColor = true;
            // 
            // rbMember
            // 
            this.rbMember.AutoSize = true;
            this.rbMember.Location = new System.Drawing.Point(13, 61);
            this.rbMember.Name = "rbMember";
            this.rbMember.Size = new System.Drawing.Size(147, 17);
            this.rbMember.TabIndex = 2;
            this.rbMember.TabStop = true;
            this.rbMember.Text = "Register on Array Member";
            this.rbMember.UseVisualStyleBackColor = true;
            // 
            // btnApply
            // 
            this.btnApply.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnApply.Location = new System.Drawing.Point(28, 121);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 3;
            this.btnApply.Text = "Register";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(122, 121);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // rbConfMember
            // 
            this.rbConfMember.AutoSize = true;
            this.rbConfMember.Location = new System.Drawing.Point(13, 85);
            this.rbConfMember.Name = "rbConfMember";
            this.rbConfMember.Size = new System.Drawing.Size(215, 17);
            this.rbConfMember.TabIndex = 5;
            this.rbConfMember.TabStop = true;
            this.rbConfMember.Text = "Register on Config. storage and Member";
            this.rbConfMember.UseVisualStyleBackColor = true;
            // 
            // FilterReg
            // 
            this.AcceptButton = this.btnApply;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(236, 155);
            this.Controls.Add(this.rbConfMember);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.rbMember);
            this.Controls.Add(this.rbEnterprise);
            this.Controls.Add(this.rbSingle);
            this.Name = "FilterReg";
            this.Text = "Register Filter";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public FilterReg()
        {
            InitializeComponent();
            // The stored type selects the radio button that matches how the filter was registered.
            // Any registered type switches the form into unregister mode.
            switch (settings.RegType)
            {
                case FilterRegistrationType.NotRegistered:
                    // Set controls to unregistered
                    ShowUnregistered();
                    break;
                case FilterRegistrationType.Single:
                    rbSingle.Checked = true;
                    ShowRegistered();
                    break;
                case FilterRegistrationType.ConfigurationStore:
                    rbEnterprise.Checked = true;
                    ShowRegistered();
                    break;
                case FilterRegistrationType.ArrayMember:
                    rbMember.Checked = true;
                    ShowRegistered();
                    break;
                case FilterRegistrationType.ConfigAndArray:
                    rbConfMember.Checked = true;
                    ShowRegistered();
                    break;
            }
        }

        /// <summary>
        /// The single-server option is checked by default. It is also the fallback branch in
        /// btnApply_Click when no other radio button is checked.
        /// </summary>
        private void ShowUnregistered()
        {
            rbSingle.Enabled = true;
            rbSingle.Checked = true;
            rbEnterprise.Enabled = true;
            rbMember.Enabled = true;
            rbConfMember.Enabled = true;
            btnApply.Text = "Register";
        }

        /// <summary>
        /// The scope buttons are disabled because Unregister ignores the radio choice and clears
        /// every scope it can reach. The button label then tells the user which action will run.
        /// </summary>
        private void ShowRegistered()
        {
            rbSingle.Enabled = false;
            rbEnterprise.Enabled = false;
            rbMember.Enabled = false;
            rbConfMember.Enabled = false;
            btnApply.Text = "Unregister";
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Registers the filter on the array that contains this machine. Before each step, result
        /// is set to the message describing that step. If a lookup returns null or throws, the
        /// caller sees which step failed. For example, if GetContainingArray throws, result becomes
        /// "Cannot find containing array" followed by a newline and the exception text.
        /// </summary>
        private bool RegisterSingle(out string result)
        {
            result = "ISA Server not found";
            try
            {
                // If the COM object cannot be created, the outer catch appends the exception to
                // "ISA Server not found".
                FPCClass fpc = new FPCClass();

                result = "Cannot find containing array";
                FPCArray fpcArray = fpc.GetContainingArray();
                if (null == fpcArray)
                {
                    return false;
                }

                result = "Cannot find extensions";
                FPCExtensions fpcExtensions = fpcArray.Extensions;
                if (null == fpcExtensions)
                {
                    return false;
                }

                result = "Cannot find web filters";
                FPCWebFilters fpcFilters = fpcExtensions.WebFilters;
                if (null == fpcFilters)
                {
                    return false;
                }

                result = "Failed to create PINsafe filter";
                // This flag records that Add reported an existing filter. The method still saves
                // and returns true, only changing the success message.
                bool bExisting = false;
                FPCWebFilter webFilter;
                try
                {
                    webFilter = fpcFilters.Add(
                        x_wcsPINsafeISAFilterGuid,
                        x_wcsPINsafeISAFilterName,
                        x_wcsPINsafeISAFilterRelativePath,
                        FpcFilterPriority.fpcFilter_PriorityAboveNormal,
                        FpcFilterDirection.fpcFilter_Inbound);
                    // A null filter leaves "Failed to create PINsafe filter" as the result.
                    if (null == webFilter)
                    {
                        return false;
                    }

                    webFilter.Description = x_wcsPINsafeISAFilterDescription;
                    webFilter.Vendor = x_wcsPINsafeISAFilterVendor;
                    webFilter.Version = x_wcsPINsafeISAFilterVersion;
                    // Description, vendor and version are set on the new filter object before Save
                    // commits the collection.
                    webFilter.Enabled = true;
                }
                catch (COMException e)
                {
                    // Ignore already exists exception
                    if (HRESULT_ALREADY_EXISTS == e.ErrorCode)
                    {
                        bExisting = true;
                    }
                    else
                    {
                        // Other COM errors go to the outer catch, which appends the exception text
                        // to the current step message.
                        throw e;
                    }
                }

                result = "Failed to save filter changes";
                // Save runs even when the filter already existed.
                fpcFilters.Save(false, true);

                if (bExisting)
                {
                    result = "Filter already registered";
                }
                else
                {
                    result = "Filter registered";
                }
                return true;
            }
            catch (Exception e)
            {
                // The exception text is appended to the message of the step that was running, so
                // earlier progress is kept in the report.
                result += "\n" + e;
                return false;
            }
        }

        /// <summary>
        /// Registers the filter at the enterprise level of the configuration storage, then on every
        /// array it lists. The same Add-or-already-exists pattern is used at each level. One shared
        /// bExisting flag covers all levels, so an existing filter at any level turns the final
        /// message into "Filter already registered".
        /// </summary>
        private bool RegisterEnterprise(out string result)
        {
            result = "ISA Server not found";
            FPCClass fpc = null;
            try
            {
                fpc = new FPCClass();

                result = "Cannot connect to configuration storage server";
                // With all arguments empty, the connection uses the default configuration storage
                // server. The Enterprise and Arrays lookups below need this connection.
                fpc.ConnectToConfigurationStorageServer("", "", "", "", "", "", "");

                // From FPC object we can either go into enterprise object
                // (If we are a configuration storage server).  Or
                // If we are not a configuration storage server, we can go
                // though the arrays object which only queries enterprise for
                // the array list.
                // We do the enterprise firstly and then do the arrays.

                result = "Cannot locate Enterprise instance";
                // A null Enterprise stops the method before any filter is added.
                FPCEnterprise fpcEnterprise = fpc.Enterprise;
                if (null == fpcEnterprise)
                {
                    return false;
                }

                result = "Cannot locate extensions";
                FPCExtensions fpcExtensions = fpcEnterprise.Extensions;
                if (null == fpcExtensions)
                {
                    return false;
                }

                result = "Cannot find web filters";
                FPCWebFilters fpcFilters = fpcExtensions.WebFilters;
                if (null == fpcFilters)
                {
                    return false;
                }

                result = "Failed to create PINsafe filter";
                bool bExisting = false;
                FPCWebFilter webFilter;
                try
                {
                    webFilter = fpcFilters.Add(
                        x_wcsPINsafeISAFilterGuid,
                        x_wcsPINsafeISAFilterName,
                        x_wcsPINsafeISAFilterRelativePath,
                        FpcFilterPriority.fpcFilter_PriorityAboveNormal,
                        FpcFilterDirection.fpcFilter_Inbound);
                    if (null == webFilter)
                    {
                        return false;
                    }

                    webFilter.Description = x_wcsPINsafeISAFilterDescription;
                    webFilter.Vendor = x_wcsPINsafeISAFilterVendor;
                    webFilter.Version = x_wcsPINsafeISAFilterVersion;
                    webFilter.Enabled = true;
                }
                catch (COMException e)
                {
                    // Ignore already exists exception
                    if (HRESULT_ALREADY_EXISTS == e.ErrorCode)
                    {
                        bExisting = true;
                    }
                    else
                    {
                        throw e;
                    }
                }

                result = "Failed to save filter changes";
                // The enterprise-level filter is saved before the arrays are visited. A later
                // failure inside the loop does not undo it.
                fpcFilters.Save(false, true);

                result = "Failed to locate arrays";
                FPCArrays fpcArrays = fpc.Arrays;
                if (null == fpcArrays)
                {
                    return false;
                }

                result = "No arrays found";
                // With zero arrays the method returns false with "No arrays found", although the
                // enterprise-level save above has already run.
                if (fpcArrays.Count == 0)
                {
                    return false;
                }

                // Iterate through all arrays and register filter there
                foreach (FPCArray fpcArray in fpcArrays)
                {
                    // A null entry stops the whole loop, so arrays after it are not visited.
                    if (null == fpcArray)
                    {
                        return false;
                    }

                    result = "Unable to locate extensions";
                    fpcExtensions = fpcArray.Extensions;
                    if (null == fpcExtensions)
                    {
                        return false;
                    }

                    result = "Cannot find array web filters";
                    fpcFilters = fpcExtensions.WebFilters;
                    if (null == fpcFilters)
                    {
                        return false;
                    }

                    result = "Failed to add PINsafe filter to array";

                    try
                    {
                        // Each array gets its own filter object with the same GUID. The Add call
                        // and the duplicate handling are the same as at the enterprise level.
                        webFilter = fpcFilters.Add(
                            x_wcsPINsafeISAFilterGuid,
                            x_wcsPINsafeISAFilterName,
                            x_wcsPINsafeISAFilterRelativePath,
                            FpcFilterPriority.fpcFilter_PriorityAboveNormal,
                            FpcFilterDirection.fpcFilter_Inbound);
                        if (null == webFilter)
                        {
                            return false;
                        }

                        webFilter.Description = x_wcsPINsafeISAFilterDescription;
                        webFilter.Vendor = x_wcsPINsafeISAFilterVendor;
                        webFilter.Version = x_wcsPINsafeISAFilterVersion;
                        webFilter.Enabled = true;
                    }
                    catch (COMException e)
                    {
                        // Ignore already exists exception
                        if (HRESULT_ALREADY_EXISTS == e.ErrorCode)
                        {
                            bExisting = true;
                        }
                        else
                        {
                            throw e;
                        }
                    }

                    result = "Failed to save filter changes";
                    // Each array is saved on its own inside the loop. If the third array fails,
                    // the first two keep their filters.
                    fpcFilters.Save(false, true);
                }

                if (bExisting)
                {
                    result = "Filter already registered";
                }
                else
                {
                    result = "Filter registered";
                }
                return true;
            }
            catch (Exception e)
            {
                result += "\n" + e;
                return false;
            }
            finally
            {
                // Disconnect from configuration storage on every way out, early returns and
                // failures included. As in Unregister, a failed disconnect is ignored.
                try
                {
                    if (null != fpc)
                    {
                        fpc.DisconnectFromConfigurationStorageServer();
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Registers the filter on this server only. Instead of creating a filter definition, it
        /// adds a GUID reference with include status to the server's installed web filters list.
        /// </summary>
        private bool RegisterMember(out string result)
        {
            result = "ISA Server not found";
            try
            {
                FPCClass fpc = new FPCClass();

                result = "Failed to get containing server";
                // The "as" cast returns null for a server object that does not implement
                // IFPCServer2. That case gets the extra wording appended to the message.
                IFPCServer2 server = fpc.GetContainingServer() as IFPCServer2;
                if (null == server)
                {
                    result += ", or server not of expected type";
                    return false;
                }

                result = "Cannot find installed web filters";
                FPCRefs fpcRefs = server.InstalledWebFilters;
                if (null == fpcRefs)
                {
                    return false;
                }

                result = "Failed to add PINsafe filter to array member";

                bool bExisting = false;
                FPCRef fpcRef;
                try
                {
                    // A duplicate reference raises the already-exists HRESULT handled below.
                    fpcRef = fpcRefs.Add(x_wcsPINsafeISAFilterGuid, FpcIncludeStatus.fpcInclude);
                    if (null == fpcRef)
                    {
                        return false;
                    }

                    // This message is set only when Add succeeds. After a duplicate, result still
                    // reads "Failed to add PINsafe filter to array member" when Save runs, so that
                    // text is what a Save failure would report.
                    result = "Failed to save changes to filters";
                }
                catch (COMException e)
                {
                    // Ignore already exists exception
                    if (HRESULT_ALREADY_EXISTS == e.ErrorCode)
                    {
                        bExisting = true;
                    }
                    else
                    {
                        throw e;
                    }
                }
                // The reference list is saved in both the new and the existing case.
                fpcRefs.Save(false, true);

                if (bExisting)
                {
                    result = "Filter already registered";
                }
                else
                {
                    result = "Filter registered";
                }
                return true;
            }
            catch (Exception e)
            {
                result += "\n" + e;
                return false;
            }
        }

        /// <summary>
        /// The &amp;&amp; operator short-circuits. If RegisterEnterprise returns false,
        /// RegisterMember never runs and result keeps the enterprise message. If both run, result
        /// holds only the member message, for example "Filter registered" even when the enterprise
        /// step said "Filter already registered".
        /// </summary>
        private bool RegisterConfigAndMember(out string result)
        {
            return (RegisterEnterprise(out result) && RegisterMember(out result));
        }

        /// <summary>
        /// The stored type, not the radio buttons, decides whether this click registers or
        /// unregisters.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            try
            {
                // The wait cursor is set inside try so the finally block always restores it, even
                // if a COM call throws.
                Cursor = Cursors.WaitCursor;
                if (settings.RegType == FilterRegistrationType.NotRegistered)
                {
                    bool b;
                    string result;
                    FilterRegistrationType regType;
                    // The checks run in order: enterprise, member, both, then single as the
                    // fallback. Exactly one branch assigns regType and b.
                    if (rbEnterprise.Checked == true)
                    {
                        // Configuration store
                        regType = FilterRegistrationType.ConfigurationStore;
                        b = RegisterEnterprise(out result);
                    }
                    else if (rbMember.Checked == true)
                    {
                        // Array member
                        regType = FilterRegistrationType.ArrayMember;
                        b = RegisterMember(out result);
                    }
                    else if (rbConfMember.Checked == true)
                    {
                        // Config storage and array member
                        regType = FilterRegistrationType.ConfigAndArray;
                        b = RegisterConfigAndMember(out result);
                    }
                    else
                    {
                        // Single server
                        regType = FilterRegistrationType.Single;
                        b = RegisterSingle(out result);
                    }
                    // The message from the Register method is shown as-is. Only the icon depends
                    // on the returned flag.
                    if (true == b)
                    {
                        MessageBox.Show(result, "PINsafe ISA Filter",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(result, "PINsafe ISA Filter",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    // After a successful registration SaveSettings writes the chosen type, so the
                    // next launch opens in unregister mode with this scope checked.
                    if (true == b)
                    {
                        settings.RegType = regType;
                        settings.SaveSettings();
                    }
                }
                else
                {
                    // Unregister does not take the selected scope into account. It attempts every
                    // scope each time.
                    if (Unregister() == true)
                    {
                        MessageBox.Show("Filter unregistered", "PINsafe ISA Filter",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // The type is reset and saved, so the next launch opens in register mode.
                        settings.RegType = FilterRegistrationType.NotRegistered;
                        settings.SaveSettings();
                    }
                    else
                    {
                        MessageBox.Show("Failed to unregister filter", "PINsafe ISA Filter",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // The dialog closes after either action, so each launch performs one operation.
            Close();
        }

        /// <summary>
        /// Removes the filter from every place a Register method can put it: the server's reference
        /// list, every array and the enterprise node in configuration storage, and finally the
        /// containing array. Each stage has its own try/catch, so a failure in one stage, such as a
        /// missing entry, does not skip the stages after it.
        /// </summary>
        public bool Unregister()
        {
            try
            {
                FPCClass fpc = new FPCClass();

                // First do from containing server
                try
                {
                    // A server that is not IFPCServer2 gives null, and the server-reference stage
                    // is skipped without an error.
                    IFPCServer2 server = fpc.GetContainingServer() as IFPCServer2;
                    if (null != server)
                    {
                        FPCRefs fpcRefs = server.InstalledWebFilters;
                        if (null != fpcRefs)
                        {
                            // RemoveSpecified removes the reference by GUID from the list that
                            // RegisterMember added it to.
                            fpcRefs.RemoveSpecified(x_wcsPINsafeISAFilterGuid);
                            fpcRefs.Save(false, true);
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore errors
                }

                // Then do from containing array within configuration storage
                try
                {
                    try
                    {
                        // Everything from here to the enterprise removal shares one catch. A
                        // failed connection skips both the array loop and the enterprise removal.
                        fpc.ConnectToConfigurationStorageServer("", "", "", "", "", "", "");

                        // Do this to all arrays in enterprise node since user could
                        // potentiall revert from array member to enterprise
                        FPCArrays fpcArrays = fpc.Arrays;
                        // A null list or zero arrays skips straight to the enterprise node.
                        if (null != fpcArrays)
                        {
                            if (fpcArrays.Count > 0)
                            {
                                // Every array is cleared, not just this machine's, because
                                // RegisterEnterprise added the filter to each array in the list.
                                foreach (FPCArray array in fpcArrays)
                                {
                                    if (null != array)
                                    {
                                        FPCExtensions fpcExtensions = array.Extensions;
                                        if (null != fpcExtensions)
                                        {
                                            FPCWebFilters fpcFilters = fpcExtensions.WebFilters;
                                            if (null != fpcFilters)
                                            {
                                                // Each array's removal is saved immediately. If an
                                                // exception occurs partway through, the arrays
                                                // already handled stay cleared.
                                                fpcFilters.Remove(x_wcsPINsafeISAFilterGuid);
                                                fpcFilters.Save(false, true);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Now do from enterprise node
                        FPCEnterprise fpcEnterprise = fpc.Enterprise;
                        // The enterprise removal runs after the arrays have been cleared.
                        if (null != fpcEnterprise)
                        {
                            FPCExtensions fpcExtensions = fpcEnterprise.Extensions;
                            if (null != fpcExtensions)
                            {
                                FPCWebFilters fpcFilters = fpcExtensions.WebFilters;
                                if (null != fpcFilters)
                                {
                                    fpcFilters.Remove(x_wcsPINsafeISAFilterGuid);
                                    fpcFilters.Save(false, true);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore errors
                    }
                }
                finally
                {
                    // Disconnect runs in finally so the next stage starts without the storage
                    // connection. Its own catch keeps a failed disconnect, including one with no
                    // connection open, from ending the method.
                    try
                    {
                        fpc.DisconnectFromConfigurationStorageServer();
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                }

                // Finally do from containing array
                try
                {
                    // This stage removes the entry that RegisterSingle creates on the containing
                    // array, looked up without the configuration storage connection.
                    FPCArray array = fpc.GetContainingArray();
                    if (null != array)
                    {
                        FPCExtensions fpcExtensions = array.Extensions;
                        if (null != fpcExtensions)
                        {
                            FPCWebFilters fpcFilters = fpcExtensions.WebFilters;
                            if (null != fpcFilters)
                            {
                                fpcFilters.Remove(x_wcsPINsafeISAFilterGuid);
                                fpcFilters.Save(false, true);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore as we may fail if filter not registered on member
                }

                // Failures inside the stages are ignored, so true means the stages were attempted,
                // not that any entry was found and removed.
                return true;
            }
            catch (Exception)
            {
                // Every stage catches its own exceptions, so this catch is reached only when
                // creating the FPCClass object throws.
                return false;
            }
        }
    }
}
