/*
 * Enums for OBS property, font, list and ordering values that cross into native code as numbers.
 * For members without an explicit value, the declared order sets the value, starting from 0, so
 * inserting or reordering members shifts every later value.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Collections.Generic;

namespace OBS {
    /// <summary>
    /// One bit per style so the styles combine; for example, Bold | Underline is 1 + 4 = 5.
    /// </summary>
    [Flags]
    public enum ObsFontFlags : UInt32 {
        Bold = (1 << 0),
        Italic = (1 << 1),
        Underline = (1 << 2),
        Strikeout = (1 << 3)
    }

    public enum ObsComboType {
        Invalid,
        Editable,
        List
    }

    public enum ObsComboFormat {
        Invalid,
        Int,
        Float,
        String
    }

    public enum ObsNumberType {
        Scroller,	/* slider with edit box */
        Slider		/* only slider */
    }

    public enum ObsTextType {
        Default,
        Password,
        Multiline
    }

    public enum ObsPathType {
        File,
        FileSave,		/* file save, path must exist */
        Directory
    }

    public enum ObsEditableListType {
        Strings,
        Files,
        FilesAndUrls
    }

    [Flags]
    public enum ObsPropertiesFlags : UInt32 {
        /// <summary>
        /// Only one flag is defined, DeferUpdate with value 1.
        /// </summary>
        DeferUpdate = (1 << 0),
    }

    /// <summary>
    /// Values run from Invalid as 0 to EditableList as 10.
    /// </summary>
    public enum ObsPropertyType {
        Invalid,
        Bool,
        Int,
        Float,
        Text,
        Path,
        List,
        Color,
        Button,
        Font,
        EditableList
    }

    /// <summary>
    /// MOVE_UP is 0, MOVE_DOWN 1, MOVE_TOP 2 and MOVE_BOTTOM 3.
    /// </summary>
    public enum obs_order_movement {
        OBS_ORDER_MOVE_UP,
        OBS_ORDER_MOVE_DOWN,
        OBS_ORDER_MOVE_TOP,
        OBS_ORDER_MOVE_BOTTOM
    }
}
