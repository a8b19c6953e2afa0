using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;
using static SOLNOTEC.SDK.Platform.CommonChecks;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// A platform's configuration: the fields the installer fills, the values applied, and the
    /// errors found in them.
    /// </summary>
    public class CPLLCSDKForm
    {
        public class Field
        {
            public string Key;
            public string Name;
            public string Label;
            public string Default;
            public int Min;
            public int Max;
        }

        private readonly List<Field> fields = new List<Field>();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly Dictionary<ReferenceTag, string> errorFields = new Dictionary<ReferenceTag, string>();
        private readonly ConfigurationItemErrors errors = new ConfigurationItemErrors();

        public IReadOnlyList<Field> Fields
        {
            get { return fields; }
        }

        public void addString(string key, string name, string label, string defaultValue, bool isRequired, bool isSecret)
        {
            fields.Add(new Field() { Key = key, Name = name, Label = label, Default = defaultValue });
        }

        public void addPollingSeconds(int defaultSeconds, int minSeconds, int maxSeconds, string key, string label)
        {
            fields.Add(new Field() { Key = key, Name = "pollingSeconds", Label = label ?? "Polling seconds", Default = defaultSeconds.ToString(CultureInfo.InvariantCulture), Min = minSeconds, Max = maxSeconds });
        }

        /// <summary>Errors raised under the tag are shown on the field key.</summary>
        public void errorsOn(ReferenceTag tag, string key)
        {
            errorFields[tag] = key;
        }

        public void error(ReferenceTag tag, string text)
        {
            string key;
            error(errorFields.TryGetValue(tag, out key) ? key : string.Empty, text);
        }

        public void error(string key, string text)
        {
            lock (errors) errors[key] = text;
        }

        /// <summary>The errors so far, which are then forgotten.</summary>
        public ConfigurationItemErrors takeErrors()
        {
            ConfigurationItemErrors result = new ConfigurationItemErrors();
            lock (errors)
            {
                foreach (KeyValuePair<string, string> e in errors) result[e.Key] = e.Value;
                errors.Clear();
            }
            return result;
        }

        public void save(IDictionary<string, DriverEntityValue?> applied)
        {
            lock (values)
            {
                foreach (KeyValuePair<string, DriverEntityValue?> v in applied ?? new Dictionary<string, DriverEntityValue?>())
                    values[v.Key] = v.Value?.ToString() ?? string.Empty;
            }
        }

        /// <summary>The applied value, else the field's default, else empty.</summary>
        public string getString(string key)
        {
            lock (values)
            {
                string value;
                if (values.TryGetValue(key, out value)) return value;
            }
            return fields.FirstOrDefault(f => f.Key == key)?.Default ?? string.Empty;
        }

        /// <summary>The polling seconds within their bounds; a null key means the one polling field.</summary>
        public int getPollingSeconds(string key)
        {
            Field field = fields.First(f => key == null ? f.Name == "pollingSeconds" : f.Key == key);
            int seconds;
            if (!int.TryParse(getString(field.Key), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return int.Parse(field.Default, CultureInfo.InvariantCulture);
            return Math.Max(field.Min, Math.Min(field.Max, seconds));
        }

        /// <summary>The entries of an address list, separated by commas, semicolons or spaces.</summary>
        public List<string> getAddresses(string key)
        {
            return getString(key).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// True when every entry is an address with an optional port; an empty list passes when it
        /// may be empty or devices are paired already.
        /// </summary>
        public bool checkAddresses(string key, Dictionary<string, IPlatformExtension> paired, bool allowEmpty)
        {
            List<string> addresses = getAddresses(key);
            List<string> invalid = addresses.Where(a => !SOLNOTECHttp.IPValid(a)).ToList();
            if (invalid.Count > 0)
                error(key, "Invalid address: " + string.Join(", ", invalid));
            else if (addresses.Count == 0 && !allowEmpty && paired.Count == 0)
                error(key, "An address is required");
            else
                return true;
            return false;
        }
    }
}
