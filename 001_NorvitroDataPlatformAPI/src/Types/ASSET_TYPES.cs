/*
 * Numeric codes for asset kinds, grouped by category into bands: a low band from 5 to 90, then
 * 100s, 200s, 300s, 400s and 500s.
 */
using System;

namespace Norvitro.DataPlatform.API.Types
{
    public enum ASSET_TYPES
    {
        /// <summary>
        /// Zero is the default for any unset ASSET_TYPES field, so an uninitialized value reads as
        /// Undefined.
        /// </summary>
        Undefined = 0,
        // Textual
        Word = 5,
        // Structured Data
        DataModule = 70,
        /// <summary>
        /// Every member carries its own explicit number, so reordering or inserting members leaves
        /// the existing codes unchanged.
        /// </summary>
        DataTable = 71,
        DataItem = 72,
        DataProvider = 73,
        Context = 80,
        API = 90,
        // Visual
        Image = 100,
        Video = 101,
        Audio = 102,
        ImageSequence = 103,
        VideoAnimation = 104,

        // Logical
        Template = 200,
        Scene = 201,
        Page = 202,
        Playlist = 203,
        Sequence = 204,
        Show = 205,
        ControlPanel = 206,
        Script = 207,
        Command = 208,
        Action = 209,
        Sql = 210,
        Plugin = 211,

        // Graphical
        Font = 300,
        Texture = 301,
        Material = 302,
        Shader = 303,

        // Generic Files
        File = 400,
        Data = 401,

        // Devices
        Device = 500,
        OutputTarget = 501,
        IngestLocation = 502,
    }

}
