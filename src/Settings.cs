/*
 * Keeps the filter's settings in memory and mirrors them to named values under one key in
 * HKEY_LOCAL_MACHINE. Construction loads everything at once, and if the key is absent a full set
 * of defaults is written first and then read back. Every property setter and host-name change
 * raises one shared dirty flag. SaveSettings writes all values back in a single pass only when
 * that flag is set or the save is forced, then clears the flag. Booleans are stored as DWORD 0 or
 * 1 and the host-name list as a multi-string value.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

using ISAConfiguration.Properties;

namespace ISAConfiguration
{
    public class Settings
    {
        #region registry entries

        /// <summary>
        /// Every read and write in this class opens this one subkey under HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string REGISTRY_KEY = @"Software\Renneno Secure\PINsafeISAFilter";

        private const string SERVER_KEY = "Server";
        private const string SERVER_DEFAULT = "localhost";

        private const string PORT_KEY = "Port";
        private const int PORT_DEFAULT = 8080;

        private const string SSL_KEY = "SSL";
        private const bool SSL_DEFAULT = true;

        private const string SELF_SIGNED_KEY = "SelfSigned";
        private const bool SELF_SIGNED_DEFAULT = true;

        private const string CONTEXT_KEY = "Context";
        private const string CONTEXT_DEFAULT = "pinsafe";

        private const string SECRET_KEY = "Secret";
        private const string SECRET_DEFAULT = "secret";

        private const string AUTHENTICATE_KEY = "Authenticate";
        private const bool AUTHENTICATE_DEFAULT = true;

        private const string IGNORE_DOMAIN_KEY = "IgnoreDomain";
        private const bool IGNORE_DOMAIN_DEFAULT = true;

        private const string ALLOW_NON_PINSAFE_KEY = "AllowNonPINsafeUsers";
        private const bool ALLOW_NON_PINSAFE_DEFAULT = false;

        private const string USE_DUAL_CHANNEL_KEY = "UseDualChannel";
        private const bool USE_DUAL_CHANNEL_DEFAULT = false;

        private const string USE_PASSWORD_KEY = "UsePassword";
        private const bool USE_PASSWORD_DEFAULT = false;

        private const string INCLUDE_HOST_NAMES_KEY = "IncludeHostNames";
        private const bool INCLUDE_HOST_NAMES_DEFAULT = false;

        /// <summary>
        /// Has no default constant: a missing value, or one that is not a multi-string, gives an
        /// empty list.
        /// </summary>
        private const string HOST_NAMES_KEY = "HostNames";

        private const string FILTER_REG_TYPE_KEY = "RegistrationType";
        /// <summary>
        /// Stored as the enum's integer value; LoadSettings falls back to this when the stored
        /// number is not a defined member.
        /// </summary>
        private const int FILTER_REG_TYPE_DEFAULT = 0;

        private const string ISA_SERVER_FOLDER_KEY = "ISAFolder";
        /// <summary>
        /// Only read by this class, never written; it is used when the value is absent from the
        /// key.
        /// </summary>
        private const string ISA_SERVER_FOLDER_DEFAULT = @"C:\Program Files\Microsoft ISA Server";
        #endregion

        private string server;
        private int port;
        private string context;
        private bool ssl;
        private bool selfSigned;
        private string secret;
        private bool authenticate;
        private bool ignoreDomain;
        private bool allowNonPINsafeUsers;
        private bool useDualChannel;
        private bool usePassword;
        private bool includeHostNames;
        private List<string> hostNames;
        private FilterRegistrationType regType;

        /// <summary>
        /// Set by every setter and by each host-name change that alters the list; cleared after a
        /// load or a completed save. SaveSettings() without force writes nothing while it is false.
        /// </summary>
        private bool isDirty;

        private string isaServerLocation;

        public Settings()
        {
            // Loading here means a new instance always reflects the registry, and on first run it
            // also creates the key with defaults.
            LoadSettings();
        }

        #region persistence

        public void LoadSettings()
        {
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY, true);
                if (key == null)
                {
                    // First time app has been run so set defaults
                    SetDefaults();
                    // Reopened because SetDefaults created and disposed its own handle; from
                    // here on key is the handle released in finally.
                    key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY, true);    
                }
                // GetValue's default applies only when the name is missing; a present value of
                // another kind is returned as is, so "as string" yields null for a non-string
                // value.
                server = key.GetValue(SERVER_KEY, SERVER_DEFAULT) as string;
                // A DWORD comes back as a boxed int, so the cast gives the port directly, e.g.
                // 8080 when the defaults were just written.
                port = (int)(key.GetValue(PORT_KEY, PORT_DEFAULT));
                context = key.GetValue(CONTEXT_KEY, CONTEXT_DEFAULT) as string;
                ssl = GetRegistryBool(key, SSL_KEY, SSL_DEFAULT);
                selfSigned = GetRegistryBool(key, SELF_SIGNED_KEY, SELF_SIGNED_DEFAULT);
                secret = key.GetValue(SECRET_KEY, SECRET_DEFAULT) as string;
                authenticate = GetRegistryBool(key, AUTHENTICATE_KEY, AUTHENTICATE_DEFAULT);
                ignoreDomain = GetRegistryBool(key, IGNORE_DOMAIN_KEY, IGNORE_DOMAIN_DEFAULT);
                allowNonPINsafeUsers = GetRegistryBool(key, ALLOW_NON_PINSAFE_KEY, ALLOW_NON_PINSAFE_DEFAULT);
                useDualChannel = GetRegistryBool(key, USE_DUAL_CHANNEL_KEY, USE_DUAL_CHANNEL_DEFAULT);
                usePassword = GetRegistryBool(key, USE_PASSWORD_KEY, USE_PASSWORD_DEFAULT);
                includeHostNames = GetRegistryBool(key, INCLUDE_HOST_NAMES_KEY, INCLUDE_HOST_NAMES_DEFAULT);

                int regVal = (int)(key.GetValue(FILTER_REG_TYPE_KEY, FILTER_REG_TYPE_DEFAULT));
                // Unknown numbers are replaced, e.g. a stored 7 that matches no
                // FilterRegistrationType member becomes the default 0.
                regType = (FilterRegistrationType)(Enum.IsDefined(typeof(FilterRegistrationType), regVal) ? regVal : FILTER_REG_TYPE_DEFAULT);

                // Rebuilt from scratch on each load so names from an earlier load never
                // linger.
                hostNames = new List<string>();
                object value = key.GetValue(HOST_NAMES_KEY);
                if (value is string[])
                {
                    foreach (string val in (string[])value)
                    {
                        hostNames.Add(val);
                    }
                }
                

                isaServerLocation = key.GetValue(ISA_SERVER_FOLDER_KEY, ISA_SERVER_FOLDER_DEFAULT) as string;

                // A fresh load matches the registry, so there is nothing pending to save.
                isDirty = false;
            }
            finally
            {
                // key stays null if opening threw, so only a real handle is closed.
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Any non-zero DWORD reads as true, e.g. a stored 2 gives true; a missing name or a value
        /// such as the string "1" gives defaultValue.
        /// </summary>
        private static bool GetRegistryBool(RegistryKey key, string keyName, bool defaultValue)
        {
            object val = key.GetValue(keyName);

            // Only DWORD values are read; anything else falls back to the default
            if (val == null || key.GetValueKind(keyName) != RegistryValueKind.DWord)
            {
                return defaultValue;
            }
            return (int)val != 0;
        }

        /// <summary>
        /// CreateSubKey also opens an existing key, so calling this overwrites every listed value
        /// with its default. Booleans are written as literal 1 or 0 matching the bool constants,
        /// and the host-name list as an empty multi-string.
        /// </summary>
        private static void SetDefaults()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY))
            {
                key.SetValue(SERVER_KEY, SERVER_DEFAULT, RegistryValueKind.String);
                key.SetValue(PORT_KEY, PORT_DEFAULT, RegistryValueKind.DWord);
                key.SetValue(CONTEXT_KEY, CONTEXT_DEFAULT, RegistryValueKind.String);
                key.SetValue(SSL_KEY, 1, RegistryValueKind.DWord);
                key.SetValue(SELF_SIGNED_KEY, 1, RegistryValueKind.DWord);
                key.SetValue(SECRET_KEY, SECRET_DEFAULT, RegistryValueKind.String);
                key.SetValue(AUTHENTICATE_KEY, 1, RegistryValueKind.DWord);
                key.SetValue(IGNORE_DOMAIN_KEY, 1, RegistryValueKind.DWord);
                key.SetValue(ALLOW_NON_PINSAFE_KEY, 0, RegistryValueKind.DWord);
                key.SetValue(USE_DUAL_CHANNEL_KEY, 0, RegistryValueKind.DWord);
                key.SetValue(USE_PASSWORD_KEY, 0, RegistryValueKind.DWord);
                key.SetValue(INCLUDE_HOST_NAMES_KEY, 0, RegistryValueKind.DWord);
                key.SetValue(HOST_NAMES_KEY, new string[0], RegistryValueKind.MultiString);
                key.SetValue(FILTER_REG_TYPE_KEY, FILTER_REG_TYPE_DEFAULT, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Writes only if something changed since the last load or save.
        /// </summary>
        public void SaveSettings()
        {
            SaveSettings(false);
        }

        /// <summary>
        /// force writes the in-memory values even when nothing is marked changed, overwriting
        /// whatever the registry now holds.
        /// </summary>
        public void SaveSettings(bool force)
        {
            if (isDirty || force)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY))
                {
                    key.SetValue(SERVER_KEY, server, RegistryValueKind.String);
                    key.SetValue(PORT_KEY, port, RegistryValueKind.DWord);
                    key.SetValue(CONTEXT_KEY, context, RegistryValueKind.String);
                    key.SetValue(SSL_KEY, ssl ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(SELF_SIGNED_KEY, selfSigned ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(SECRET_KEY, secret, RegistryValueKind.String);
                    key.SetValue(AUTHENTICATE_KEY, authenticate ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(IGNORE_DOMAIN_KEY, ignoreDomain ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(ALLOW_NON_PINSAFE_KEY, allowNonPINsafeUsers ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(USE_DUAL_CHANNEL_KEY, useDualChannel ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(USE_PASSWORD_KEY, usePassword ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue(INCLUDE_HOST_NAMES_KEY, includeHostNames ? 1 : 0, RegistryValueKind.DWord);
                    // The list is copied to an array, so the stored value is a snapshot of the
                    // names at save time.
                    key.SetValue(HOST_NAMES_KEY, hostNames.ToArray(), RegistryValueKind.MultiString);
                    key.SetValue(FILTER_REG_TYPE_KEY, (int)regType, RegistryValueKind.DWord);

                    // Cleared only after every write above succeeded; if one throws, the flag
                    // stays set and a later call writes again.
                    isDirty = false;
                }
            }
        }

        #endregion

        #region properties

        public string Server
        {
            get { return server; }
            // Marks dirty even when the new value equals the old one, so assigning the same value
            // still makes the next save write.
            set { server = value; isDirty = true; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; isDirty = true; }
        }

        public string Context
        {
            get { return context; }
            set { context = value; isDirty = true; }
        }

        public bool SSL
        {
            get { return ssl; }
            set { ssl = value; isDirty = true; }
        }

        public bool SelfSigned
        {
            get { return selfSigned; }
            set { selfSigned = value; isDirty = true; }
        }

        public string Secret
        {
            get { return secret; }
            set { secret = value; isDirty = true; }
        }

        public bool Authenticate
        {
            get { return authenticate; }
            set { authenticate = value; isDirty = true; }
        }

        public bool IgnoreDomain
        {
            get { return ignoreDomain; }
            set { ignoreDomain = value; isDirty = true; }
        }

        public bool AllowNonPINsafeUsers
        {
            get { return allowNonPINsafeUsers; }
            set { allowNonPINsafeUsers = value; isDirty = true; }
        }

        public bool UseDualChannel
        {
            get { return useDualChannel; }
            set { useDualChannel = value; isDirty = true; }
        }

        public bool UsePassword
        {
            get { return usePassword; }
            set { usePassword = value; isDirty = true; }
        }

        public bool IncludeHostNames
        {
            get { return includeHostNames; }
            set { includeHostNames = value; isDirty = true; }
        }

        /// <summary>
        /// Returns a copy, so callers can change the list only through the methods below, which
        /// keep isDirty accurate.
        /// </summary>
        public string[] GetHostNames()
        {
            return hostNames.ToArray();
        }
        
        public void AddHostName(string hostName)
        {
            // Duplicates are ignored and leave the flag untouched; List.Contains compares strings
            // with case-sensitive ordinal equality.
            if (!hostNames.Contains(hostName))
            {
                hostNames.Add(hostName);
                isDirty = true;
            }
        }

        public void RemoveHostName(string hostName)
        {
            // Removing a name that is not in the list changes nothing and leaves the flag as it
            // was.
            if (hostNames.Contains(hostName))
            {
                hostNames.Remove(hostName);
                isDirty = true;
            }
        }

        public void ClearHostNames()
        {
            // Clearing an already empty list does not mark the settings dirty.
            if (hostNames.Count > 0)
            {
                hostNames.Clear();
                isDirty = true;
            }
        }

        public FilterRegistrationType RegType
        {
            get { return regType; }
            set { regType = value; isDirty = true; }
        }

        public string ISAServerLocation
        {
            // Read-only: loaded from the registry but not among the values SaveSettings writes.
            get { return isaServerLocation; }
        }

        public bool IsDirty
        {
            get { return isDirty; }
        }

        #endregion
    }
}
