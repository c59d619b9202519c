/*
 * Maps BrickColor ids to a name and an opaque colour through one private dictionary keyed by id,
 * built when the class is first used. Classic takes 39 of those ids, in the order the Customize
 * window shows them, and resolves each through the same dictionary while the type is initialised.
 * Knows tells a caller whether an id is listed, and ToColor turns any id into a colour, falling
 * back to one fixed entry for ids the table lacks. AppForm uses ToColor for body-part ids that the
 * site's palette doesn't cover, so an unknown id still draws as grey instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace RevivalLauncher
{
    /// <summary>
    /// The game's BrickColor table: id, name and colour of every colour the clients know, and the
    /// palette the Customize window offers.
    /// </summary>
    public static class BrickColors
    {
        /// <summary>
        /// One row of the table: entries are immutable, with the three channels combined into a
        /// single Color when the entry is built.
        /// </summary>
        public sealed class Entry
        {
            public Entry(int id, string name, int r, int g, int b)
            {
                Id = id;
                Name = name;
                // FromArgb with three values always gives alpha 255, so the "Tr." entries are
                // opaque here as well; a channel outside 0–255 would throw ArgumentException.
                Color = Color.FromArgb(r, g, b);
            }

            /// <summary>
            /// The dictionary key, and the id that Classic and ToColor look up by.
            /// </summary>
            public int Id { get; }
            /// <summary>
            /// Names aren't unique: 1005 and 1017 are both "Deep orange" with slightly different
            /// colours, so an entry can only be found reliably by id.
            /// </summary>
            public string Name { get; }
            public Color Color { get; }
        }

        /// <summary>
        /// ToDictionary throws on a repeated id, and any failure here or in the Classic lookups
        /// makes the first use of BrickColors fail with TypeInitializationException, so every id
        /// must appear once and every Classic id must be listed.
        /// </summary>
        private static readonly Dictionary<int, Entry> Table = new[]
        {
            new Entry(1, "White", 242, 243, 243),
            new Entry(2, "Grey", 161, 165, 162),
            new Entry(3, "Light yellow", 249, 233, 153),
            new Entry(5, "Brick yellow", 215, 197, 154),
            new Entry(6, "Light green (Mint)", 194, 218, 184),
            new Entry(9, "Light reddish violet", 232, 186, 200),
            new Entry(11, "Pastel Blue", 128, 187, 219),
            new Entry(12, "Light orange brown", 203, 132, 66),
            new Entry(18, "Nougat", 204, 142, 105),
            new Entry(21, "Bright red", 196, 40, 28),
            new Entry(22, "Med. reddish violet", 196, 112, 160),
            new Entry(23, "Bright blue", 13, 105, 172),
            new Entry(24, "Bright yellow", 245, 205, 48),
            new Entry(25, "Earth orange", 98, 71, 50),
            new Entry(26, "Black", 27, 42, 53),
            new Entry(27, "Dark grey", 109, 110, 108),
            new Entry(28, "Dark green", 40, 127, 71),
            new Entry(29, "Medium green", 161, 196, 140),
            new Entry(36, "Lig. Yellowich orange", 243, 207, 155),
            new Entry(37, "Bright green", 75, 151, 75),
            new Entry(38, "Dark orange", 160, 95, 53),
            new Entry(39, "Light bluish violet", 193, 202, 222),
            new Entry(40, "Transparent", 236, 236, 236),
            new Entry(41, "Tr. Red", 205, 84, 75),
            new Entry(42, "Tr. Lg blue", 193, 223, 240),
            new Entry(43, "Tr. Blue", 123, 182, 232),
            new Entry(44, "Tr. Yellow", 247, 241, 141),
            new Entry(45, "Light blue", 180, 210, 228),
            new Entry(47, "Tr. Flu. Reddish orange", 217, 133, 108),
            new Entry(48, "Tr. Green", 132, 182, 141),
            new Entry(49, "Tr. Flu. Green", 248, 241, 132),
            new Entry(50, "Phosph. White", 236, 232, 222),
            new Entry(100, "Light red", 238, 196, 182),
            new Entry(101, "Medium red", 218, 134, 122),
            new Entry(102, "Medium blue", 110, 153, 202),
            new Entry(103, "Light grey", 199, 193, 183),
            new Entry(104, "Bright violet", 107, 50, 124),
            new Entry(105, "Br. yellowish orange", 226, 155, 64),
            new Entry(106, "Bright orange", 218, 133, 65),
            new Entry(107, "Bright bluish green", 0, 143, 156),
            new Entry(108, "Earth yellow", 104, 92, 67),
            new Entry(110, "Bright bluish violet", 67, 84, 147),
            new Entry(111, "Tr. Brown", 191, 183, 177),
            new Entry(112, "Medium bluish violet", 104, 116, 172),
            new Entry(113, "Tr. Medi. reddish violet", 229, 173, 200),
            new Entry(115, "Med. yellowish green", 199, 210, 60),
            new Entry(116, "Med. bluish green", 85, 165, 175),
            new Entry(118, "Light bluish green", 183, 215, 213),
            new Entry(119, "Br. yellowish green", 164, 189, 71),
            new Entry(120, "Lig. yellowish green", 217, 228, 167),
            new Entry(121, "Med. yellowish orange", 231, 172, 88),
            new Entry(123, "Br. reddish orange", 211, 111, 76),
            new Entry(124, "Bright reddish violet", 146, 57, 120),
            new Entry(125, "Light orange", 234, 184, 146),
            new Entry(126, "Tr. Bright bluish violet", 165, 165, 203),
            new Entry(127, "Gold", 220, 188, 129),
            new Entry(128, "Dark nougat", 174, 122, 89),
            new Entry(131, "Silver", 156, 163, 168),
            new Entry(133, "Neon orange", 213, 115, 61),
            new Entry(134, "Neon green", 216, 221, 86),
            new Entry(135, "Sand blue", 116, 134, 157),
            new Entry(136, "Sand violet", 135, 124, 144),
            new Entry(137, "Medium orange", 224, 152, 100),
            new Entry(138, "Sand yellow", 149, 138, 115),
            new Entry(140, "Earth blue", 32, 58, 86),
            new Entry(141, "Earth green", 39, 70, 45),
            new Entry(143, "Tr. Flu. Blue", 207, 226, 247),
            new Entry(145, "Sand blue metallic", 121, 136, 161),
            new Entry(146, "Sand violet metallic", 149, 142, 163),
            new Entry(147, "Sand yellow metallic", 147, 135, 103),
            new Entry(148, "Dark grey metallic", 87, 88, 87),
            new Entry(149, "Black metallic", 22, 29, 50),
            new Entry(150, "Light grey metallic", 171, 173, 172),
            new Entry(151, "Sand green", 120, 144, 130),
            new Entry(153, "Sand red", 149, 121, 119),
            new Entry(154, "Dark red", 123, 46, 47),
            new Entry(157, "Tr. Flu. Yellow", 255, 246, 123),
            new Entry(158, "Tr. Flu. Red", 225, 164, 194),
            new Entry(168, "Gun metallic", 117, 108, 98),
            new Entry(176, "Red flip/flop", 151, 105, 91),
            new Entry(178, "Yellow flip/flop", 180, 132, 85),
            new Entry(179, "Silver flip/flop", 137, 135, 136),
            new Entry(180, "Curry", 215, 169, 75),
            new Entry(190, "Fire Yellow", 249, 214, 46),
            new Entry(191, "Flame yellowish orange", 232, 171, 45),
            new Entry(192, "Reddish brown", 105, 64, 40),
            new Entry(193, "Flame reddish orange", 207, 96, 36),
            new Entry(194, "Medium stone grey", 163, 162, 165),
            new Entry(195, "Royal blue", 70, 103, 164),
            new Entry(196, "Dark Royal blue", 35, 71, 139),
            new Entry(198, "Bright reddish lilac", 142, 66, 133),
            new Entry(199, "Dark stone grey", 99, 95, 98),
            new Entry(200, "Lemon metalic", 130, 138, 93),
            new Entry(208, "Light stone grey", 229, 228, 223),
            new Entry(209, "Dark Curry", 176, 142, 68),
            new Entry(210, "Faded green", 112, 149, 120),
            new Entry(211, "Turquoise", 121, 181, 181),
            new Entry(212, "Light Royal blue", 159, 195, 233),
            new Entry(213, "Medium Royal blue", 108, 129, 183),
            new Entry(216, "Rust", 144, 76, 42),
            new Entry(217, "Brown", 124, 92, 70),
            new Entry(218, "Reddish lilac", 150, 112, 159),
            new Entry(219, "Lilac", 107, 98, 155),
            new Entry(220, "Light lilac", 167, 169, 206),
            new Entry(221, "Bright purple", 205, 98, 152),
            new Entry(222, "Light purple", 228, 173, 200),
            new Entry(223, "Light pink", 220, 144, 149),
            new Entry(224, "Light brick yellow", 240, 213, 160),
            new Entry(225, "Warm yellowish orange", 235, 184, 127),
            new Entry(226, "Cool yellow", 253, 234, 141),
            new Entry(232, "Dove blue", 125, 187, 221),
            new Entry(268, "Medium lilac", 52, 43, 117),
            new Entry(1001, "Institutional white", 248, 248, 248),
            new Entry(1002, "Mid gray", 205, 205, 205),
            new Entry(1003, "Really black", 17, 17, 17),
            new Entry(1004, "Really red", 255, 0, 0),
            new Entry(1005, "Deep orange", 255, 176, 0),
            new Entry(1006, "Alder", 180, 128, 255),
            new Entry(1007, "Dusty Rose", 163, 75, 75),
            new Entry(1008, "Olive", 193, 190, 66),
            new Entry(1009, "New Yeller", 255, 255, 0),
            new Entry(1010, "Really blue", 0, 0, 255),
            new Entry(1011, "Navy blue", 0, 32, 96),
            new Entry(1012, "Deep blue", 33, 84, 185),
            new Entry(1013, "Cyan", 4, 175, 236),
            new Entry(1014, "CGA brown", 170, 85, 0),
            new Entry(1015, "Magenta", 170, 0, 170),
            new Entry(1016, "Pink", 255, 102, 204),
            new Entry(1017, "Deep orange", 255, 175, 0),
            new Entry(1018, "Teal", 18, 238, 212),
            new Entry(1019, "Toothpaste", 0, 255, 255),
            new Entry(1020, "Lime green", 0, 255, 0),
            new Entry(1021, "Camo", 58, 125, 21),
            new Entry(1022, "Grime", 127, 142, 100),
            new Entry(1023, "Lavender", 140, 91, 159),
            new Entry(1024, "Pastel light blue", 175, 221, 255),
            new Entry(1025, "Pastel orange", 255, 201, 201),
            new Entry(1026, "Pastel violet", 177, 167, 255),
            new Entry(1027, "Pastel blue-green", 159, 243, 233),
            new Entry(1028, "Pastel green", 204, 255, 204),
            new Entry(1029, "Pastel yellow", 255, 255, 204),
            new Entry(1030, "Pastel brown", 255, 204, 153),
            new Entry(1031, "Royal purple", 98, 37, 209),
            new Entry(1032, "Hot pink", 255, 0, 191),
        }.ToDictionary(e => e.Id);

        /// <summary>
        /// The palette the Customize window shows: 39 solid colours, three rows of 13 swatches.
        /// </summary>
        public static readonly Entry[] Classic = new[]
        {
            1, 2, 5, 9, 11, 12, 18, 21, 22, 23, 24, 25, 26,
            27, 28, 29, 37, 38, 45, 101, 102, 104, 105, 106, 107, 119,
            125, 128, 135, 140, 141, 151, 153, 154, 192, 194, 199, 217, 226
        }.Select(id => Table[id]).ToArray();

        /// <summary>True for an id in the game's table.</summary>
        public static bool Knows(int id) { return Table.ContainsKey(id); }

        /// <summary>
        /// The colour of any id; an id the table lacks shows as Medium stone grey, as the game
        /// itself does.
        /// </summary>
        public static Color ToColor(int id)
        {
            // A listed id gives its own colour: ToColor(21) is (196, 40, 28), while an unlisted id
            // such as 999 gives entry 194's colour (163, 162, 165).
            return (Table.TryGetValue(id, out var entry) ? entry : Table[194]).Color;
        }
    }
}
