/*
 * Builds a twin icon from the stub launcher and checks, in its 48-pixel image, a pixel inside the
 * badge.
 */
using System;
using System.Drawing;
using System.IO;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class IconMakerTests : TestHome
    {
        [Fact]
        public void Build_writes_an_icon_with_the_badge_in_the_twins_colour()
        {
            var ico = Path.Combine(Root, "home", "Icons", "twin1-7-1.ico");
            IconMaker.Build(Stub("claude/claude.exe"), 7, "#2E9E5B", ico);

            // At 48 pixels the badge circle spans 18.24 to 48, so (21, 33) lies inside it.
            using (var icon = new Icon(ico, 48, 48))
            using (var bmp = icon.ToBitmap())
            {
                Assert.Equal(48, bmp.Width);
                // Inside the badge's circle, left of the number.
                Assert.Equal(ColorTranslator.FromHtml("#2E9E5B").ToArgb(), bmp.GetPixel(21, 33).ToArgb());
            }
        }
    }
}
