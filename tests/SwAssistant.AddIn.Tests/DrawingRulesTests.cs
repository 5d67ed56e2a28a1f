/*
 * Checks the drawing rules that need no SOLIDWORKS session: GD&T frame validation, paper and
 * sheet-format lookup, scale choice and parsing, nominal snapping, DimXpert sorting and arc
 * coverage. Each theory row calls one static rule directly and pins one input to its expected
 * answer. Rejection rows check only that a fragment of the ToolException message appears, so the
 * wording around it can change freely.
 */
using System.Collections.Generic;
using SwAssistant.AddIn.Tools;
using Xunit;

namespace SwAssistant.Tests.Tools
{
    // Drawing rules that run without SOLIDWORKS: GD&T frames, sheet formats, scales, nominal values, spacing.
    public class DrawingRulesTests
    {
        /// <summary>
        /// The arguments are, in order: standard, characteristic, toleranced element, tolerance,
        /// diameter zone, material condition and datum labels. Acceptance theories pass simply
        /// because Validate does not throw.
        /// </summary>
        static void Frame(string standard, string c, string element, double tol, bool dia, string mat, params string[] datums) =>
            GtolRules.Validate(standard, c, element, tol, dia, mat, datums);

        /// <summary>
        /// The position row has a zero tolerance at MMC and is accepted. A zero RFS flatness
        /// tolerance is rejected further down, so zero is allowed only with a material modifier in
        /// these rows.
        /// </summary>
        [Theory]
        [InlineData("position", "axis", 0.0, true, "mmc", "A", "B")]
        [InlineData("flatness", "surface", 0.05, false, "none")]
        public void AcceptsFrame(string c, string element, double tol, bool dia, string mat, params string[] datums) =>
            Frame("ASME Y14.5-2018", c, element, tol, dia, mat, datums);

        /// <summary>
        /// The last column is a substring the error message must contain. Datums arrive as one
        /// comma-joined string and are split in the body.
        /// </summary>
        [Theory]
        [InlineData("", "flatness", "surface", 0.05, false, "none", "", "standard")]
        [InlineData("ASME Y14.5-2018", "flatness", "surface", 0.0, false, "none", "", "finite and positive")]
        [InlineData("ASME Y14.5-2018", "concentricity", "axis", 0.1, true, "none", "A", "not supported")]
        [InlineData("ISO 1101:2017", "position", "axis", 0.1, true, "none", "O", "I, O and Q")]
        [InlineData("ISO 1101:2017", "position", "axis", 0.1, true, "none", "A,A(M)", "Repeated")]
        [InlineData("ISO 1101:2017", "flatness", "surface", 0.1, false, "none", "A", "Form controls")]
        [InlineData("ISO 1101:2017", "parallelism", "surface", 0.1, false, "none", "", "requires its functional datum")]
        [InlineData("ISO 1101:2017", "flatness", "surface", 0.1, true, "none", "", "cylindrical zone")]
        [InlineData("ISO 1101:2017", "position", "surface", 0.1, false, "none", "A", "use profile")]
        [InlineData("ISO 1101:2017", "circular_runout", "surface", 0.1, false, "none", "A(M)", "RFS only")]
        public void RejectsFrame(string standard, string c, string element, double tol, bool dia, string mat, string datums, string why)
        {
            // Splitting an empty string yields one empty element, which would reach Validate as a
            // blank datum label, so an empty string becomes an empty array instead.
            var list = datums.Length == 0 ? new string[0] : datums.Split(',');
            var e = Assert.Throws<ToolException>(() => Frame(standard, c, element, tol, dia, mat, list));
            Assert.Contains(why, e.Message);
        }

        /// <summary>
        /// Sizes are in metres, and either orientation maps to the same key. The slightly oversized
        /// 0.211 x 0.299 still reads as a4, while 0.279 x 0.216 matches no key and gives null.
        /// </summary>
        [Theory]
        [InlineData(0.297, 0.210, "a4")]
        [InlineData(0.211, 0.299, "a4")]
        [InlineData(0.279, 0.216, null)]
        public void PaperKey(double w, double h, string key) => Assert.Equal(key, SheetFormats.PaperKey(w, h));

        /// <summary>
        /// Candidates lists format names in the order they are tried. Portrait A4 and landscape A3
        /// try the "iso" name first.
        /// </summary>
        [Theory]
        [InlineData("a4", 0.297, 0.210, "a4 - landscape")]
        [InlineData("a4", 0.210, 0.297, "a4 - iso|a4 - portrait")]
        [InlineData("a3", 0.420, 0.297, "a3 - iso|a3 - landscape")]
        [InlineData("a3", 0.297, 0.420, "a3 - portrait")]
        public void FormatCandidates(string key, double w, double h, string names) =>
            Assert.Equal(names.Split('|'), SheetFormats.Candidates(key, w, h));

        /// <summary>
        /// A name is flagged only when it states the opposite orientation, and case is ignored. A
        /// name with no orientation word, such as "company a4", is never flagged.
        /// </summary>
        [Theory]
        [InlineData("A4 - Portrait.slddrt", 0.297, 0.210, true)]
        [InlineData("a4 - landscape.slddrt", 0.297, 0.210, false)]
        [InlineData("company a4.slddrt", 0.297, 0.210, false)]
        public void WrongOrientation(string format, double w, double h, bool wrong) =>
            Assert.Equal(wrong, SheetFormats.WrongOrientation(format, w, h));

        /// <summary>
        /// A ratio of 0.4 drops to the next smaller standard scale, 1:5. A ratio below every
        /// standard scale, such as 0.001, stops at 1:200.
        /// </summary>
        [Theory]
        [InlineData(0.4, "1:5")]
        [InlineData(0.001, "1:200")]
        public void StandardScale(double ratio, string text) => Assert.Equal(text, Layout.Text(Layout.Standard(ratio)));

        /// <summary>
        /// Both "a:b" and "a/b" are read and snapped to a standard scale, so 1:3 becomes 1:5. Blank
        /// text gives null rather than an error.
        /// </summary>
        [Theory]
        [InlineData("2:1", "2:1")]
        [InlineData("1/5", "1:5")]
        [InlineData("1:3", "1:5")]
        [InlineData(" ", null)]
        public void ParseScale(string given, string text) =>
            Assert.Equal(text, Layout.ParseScale(given) is double[] sc ? Layout.Text(sc) : null);

        /// <summary>
        /// Three terms, a zero term and non-numeric text all throw, unlike blank input, which
        /// returns null.
        /// </summary>
        [Theory]
        [InlineData("1:2:3")]
        [InlineData("0:1")]
        [InlineData("half")]
        public void BadScale(string given) => Assert.Throws<ToolException>(() => Layout.ParseScale(given));

        // A dimension or extension line crossing an annotation's box (sheet metres, box shrunk by inset).
        [Theory]
        [InlineData(0.0, 0.5, 2.0, 0.5, 0.0, true)]
        [InlineData(0.0, 2.0, 2.0, 2.0, 0.0, false)]
        [InlineData(0.0, 1.01, 2.0, 1.01, 0.0, false)]
        [InlineData(0.0, 1.05, 2.0, 1.05, -0.1, true)]
        [InlineData(0.5, 0.5, 0.6, 0.6, 0.5, false)]
        public void SegmentHitsBox(double x1, double y1, double x2, double y2, double inset, bool hit) =>
            Assert.Equal(hit, DimensionLayout.SegmentHitsBox(new[] { x1, y1, x2, y2 }, new[] { 0.2, 0.0, 1.2, 1.0 }, inset));

        /// <summary>
        /// Rows are parent scale, smallest feature size, target size and expected detail scale.
        /// With a parent scale of 40 the expected result is 0.
        /// </summary>
        [Theory]
        [InlineData(1.0, 0.4, 5.0, 20.0)]
        [InlineData(1.0, 10.0, 5.0, 2.0)]
        [InlineData(40.0, 1.0, 5.0, 0.0)]
        public void DetailScale(double parent, double smallest, double target, double scale) =>
            Assert.Equal(scale, DrawingRules.DetailScale(parent, smallest, target));

        /// <summary>
        /// A tie at 7.5 resolves to the higher nominal, 10. A negative value clamps to the first
        /// entry, 0.
        /// </summary>
        [Theory]
        [InlineData(7.5, 10.0)]
        [InlineData(6.0, 5.0)]
        [InlineData(-3.0, 0.0)]
        public void Nearest(double value, double nominal) => Assert.Equal(nominal, DrawingRules.Nearest(value, new List<double> { 0, 5, 10 }));

        // DimXpert dimensions come in under one flag and are sorted: a view 80 x 30 mm on the sheet at 2:1 shows 40 x 15 mm.
        [Theory]
        [InlineData("diameter", "", 40.0, "sizes")]
        [InlineData("linear", "h", 39.0, "overall")]
        [InlineData("linear", "h", 30.0, "distances")]
        [InlineData("linear", "v", 15.0, "overall")]
        [InlineData("linear", "", 40.0, "distances")]
        public void DimXpertCategory(string type, string across, double mm, string category)
        {
            // An empty across value leaves Geo null, so a linear dimension with no geometry
            // direction falls into "distances".
            var x = new Layout.Ann { Kind = "dimension", DimType = type, ValueMm = mm, GeoRead = true,
                Geo = across == "" ? null : new DimensionLayout.Geo { Horizontal = across == "h" } };
            // The box is in sheet metres: 0.08 x 0.03 m is 80 x 30 mm, which is 40 x 15 mm of
            // model at 2:1. A horizontal 39 mm lies close enough to 40 to count as overall; 30 mm
            // does not.
            Assert.Equal(category, DrawingApplyDimXpertTool.Category(x, new[] { 0.1, 0.1, 0.18, 0.13 }, 2.0));
        }

        [Theory]
        [InlineData(new double[] { 0, 45, 90, 135, 180, 225, 270 }, 270.0, true, false)]
        [InlineData(new double[] { 0, 60 }, 60.0, false, false)]
        [InlineData(new double[] { -90, 90 }, 180.0, false, false)]
        public void Coverage(double[] angles, double coverage, bool diameter, bool full)
        {
            double c = DrawingRules.Coverage(angles);
            // Coverage is the angular span in degrees. Seven samples 45 degrees apart from 0 to
            // 270 cover 270, which reads as a diameter but is not full. Opposite points at -90 and
            // 90 span only 180.
            Assert.Equal(coverage, c, 6);
            Assert.Equal(diameter, DrawingRules.ReadsAsDiameter(c));
            Assert.Equal(full, DrawingRules.Full(c));
        }

        [Fact]
        public void CrowdedAndStagger()
        {
            // Indices of values closer than the gap to a neighbour: 12 and 13.5 are 1.5 apart, so
            // indices 2 and 3. The pair 10 and 12 is exactly 2 apart and is not flagged, so the
            // test is strict.
            Assert.Equal(new List<int> { 2, 3 }, DrawingRules.Crowded(new double[] { 10, 30, 12, 13.5 }, 2.0));
            // Three coincident positions are spread symmetrically by the step around their shared
            // value.
            Assert.Equal(new List<double> { -1, 0, 1 }, DrawingRules.Stagger(new double[] { 0, 0, 0 }, 1));
            // The magnitude is compared, so -5.004 counts as nominal 5, while 5.02 lies outside
            // the tolerance.
            Assert.True(DrawingRules.IsNominal(-5.004, new List<double> { 0, 5, 10 }));
            Assert.False(DrawingRules.IsNominal(5.02, new List<double> { 0, 5, 10 }));
            // Full accepts 350 degrees, so a small gap still counts as full, whereas 270 does not.
            Assert.True(DrawingRules.Full(350));
        }
    }
}
