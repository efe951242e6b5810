using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WELROVO.BIM.Core
{
    /// <summary>
    /// Applies regex replacements read from an XML file whose root element is log4net-mask. Masking
    /// is off when the file is missing, the root is absent, the enable attribute is not "true" in
    /// any case, or loading fails.
    /// </summary>
    public class MaskingEngine
    {
        private readonly bool _isEnabled;
        private readonly List<(Regex Regex, string Replacement)> _rules = new();

        public MaskingEngine(string? configPath = null)
        {
            configPath ??= Path.Combine(Path.GetDirectoryName(typeof(MaskingEngine).Assembly.Location)!, "masking.config");
            if (!File.Exists(configPath))
            {
                _isEnabled = false;
                return;
            }
            try
            {
                var doc = XDocument.Load(configPath);
                var root = doc.Element("log4net-mask");
                _isEnabled = root != null && string.Equals((string?)root.Attribute("enable"), "true", StringComparison.OrdinalIgnoreCase);

                if (!_isEnabled || root == null) return;

                foreach (var mask in root.Elements("mask"))
                {
                    var pattern = mask.Element("pattern")?.Value?.Trim();
                    // A mask entry without a mask child replaces matches with "***". Entries with
                    // an empty pattern are skipped.
                    var replacement = mask.Element("mask")?.Value?.Trim() ?? "***";
                    if (!string.IsNullOrEmpty(pattern))
                    {
                        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                        _rules.Add((regex, replacement));
                    }
                }
            }
            catch
            {
                // Any failure, including one invalid pattern, turns masking off completely, even
                // for rules already added.
                _isEnabled = false;
            }
        }

        public string Mask(string message)
        {
            if (!_isEnabled || string.IsNullOrEmpty(message)) return message;

            // Rules run in file order, and each one works on the output of the previous rule.
            foreach (var (regex, replacement) in _rules)
            {
                message = regex.Replace(message, replacement);
            }
            return message;
        }
    }
}
