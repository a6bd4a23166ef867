using System;
using System.Windows.Forms;

namespace RapidTagger
{
    /// <summary>
    /// Contract for a tag editor pane: anything that can be handed a file path
    /// (LoadFile), report unsaved changes (HasUnsavedChanges), be asked to write
    /// back (Save), and raise Saved so its host can refresh cached tags.
    /// </summary>
    internal interface ITagEditor
    {
        /// <summary>Path of the file this editor is currently displaying.</summary>
        string FilePath { get; }

        /// <summary>
        /// True when there are edits that have not been written back.
        /// </summary>
        bool HasUnsavedChanges { get; }

        /// <summary>
        /// True when the backing file is marked read-only on disk.
        /// </summary>
        bool ReadOnlyFile { get; }

        /// <summary>True when Save() is enabled.</summary>
        bool CanSave { get; }

        /// <summary>Load a file into the editor.</summary>
        void LoadFile(string path);

        /// <summary>Write pending edits to the backing file. False on failure.</summary>
        bool Save();

        /// <summary>Raised after a successful save so the host can refresh the browser row.</summary>
        event EventHandler Saved;

        /// <summary>Raised when the editor asks to be closed.</summary>
        event EventHandler CloseRequested;
    }
}
