using System;
using System.Collections.Generic;
using System.Globalization;
using SyneBex.Core.Abstractions;

namespace SyneBex.Core.Update
{
    /// <summary>
    /// The parsed update.ini: which entries to delete, which to overwrite, which to copy only when
    /// different, whether a double-update reset is requested, and the ordered on-screen messages.
    /// It reads through <see cref="IIniFile"/>.
    /// </summary>
    public sealed class UpdateManifest
    {
        const string Section = "Update";

        UpdateManifest() { }

        public IReadOnlyList<string> Delete { get; private set; }
        public IReadOnlyList<string> Overwrite { get; private set; }
        public IReadOnlyList<string> OnlyWhenNew { get; private set; }
        public bool ResetDoubleUpdate { get; private set; }
        public IReadOnlyList<UpdateMessage> Messages { get; private set; }

        public static UpdateManifest Read(IIniFile updateIni)
        {
            if (updateIni == null) throw new ArgumentNullException("updateIni");

            // Missing keys give empty lists, no reset and no messages.
            return new UpdateManifest
            {
                Delete = SplitList(updateIni.Read(Section, "Delete", String.Empty)),
                Overwrite = SplitList(updateIni.Read(Section, "Overwrite", String.Empty)),
                OnlyWhenNew = SplitList(updateIni.Read(Section, "OnlyWhenNew", String.Empty)),
                ResetDoubleUpdate = updateIni.Read(Section, "ResetDoubleUpdate", "0") == "1",
                Messages = ReadMessages(updateIni)
            };
        }

        /// <summary>
        /// Entries are comma-separated and trimmed, and empty entries are dropped, so "a, ,b,"
        /// gives ["a","b"].
        /// </summary>
        static IReadOnlyList<string> SplitList(string value)
        {
            if (String.IsNullOrEmpty(value))
                return new string[0];

            var entries = new List<string>();
            foreach (var part in value.Split(new[] { ',' }))
            {
                string item = part.Trim();
                if (item.Length > 0) entries.Add(item);
            }
            return entries;
        }

        static IReadOnlyList<UpdateMessage> ReadMessages(IIniFile updateIni)
        {
            var messages = new List<UpdateMessage>();
            // Messages are read as Message001, Message002 and so on, and the first missing or
            // empty number ends the list, so any later messages are ignored.
            for (int number = 1; ; number++)
            {
                string key = number.ToString("000", CultureInfo.InvariantCulture);
                string text = updateIni.Read(Section, "Message" + key, String.Empty);
                if (String.IsNullOrEmpty(text))
                    break;

                // The two characters "/n" become a line break.
                messages.Add(new UpdateMessage(key, text.Replace("/n", Environment.NewLine)));
            }
            return messages;
        }

        /// <summary>
        /// Decides whether a manifest entry names a folder rather than a file: entries shorter than
        /// four characters, or without a '.' in the fourth character from the end, are treated as folders.
        /// </summary>
        public static bool LooksLikeFolderByLegacyRule(string name)
        {
            // "Foo.txt" has '.' fourth from the end and counts as a file; "Foo.json" and "abc"
            // count as folders.
            if (String.IsNullOrEmpty(name) || name.Length < 4)
                return true;

            return name[name.Length - 4] != '.';
        }
    }

    /// <summary>
    /// A displayed update message. <c>/n</c> in the source text is already converted to
    /// Environment.NewLine.
    /// </summary>
    public sealed class UpdateMessage
    {
        public UpdateMessage(string number, string text)
        {
            Number = number;
            Text = text;
        }

        public string Number { get; }
        public string Text { get; }
    }
}
