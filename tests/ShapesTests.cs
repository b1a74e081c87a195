/*
 * Builds synthetic hand-drawn strokes and checks what Shapes.Recognize names them, including when
 * it refuses. Hand adds a seeded jitter, so every run sees the same points. Segment, Path and Oval
 * produce evenly spaced points, and Poly lets Shapes.Densify fill polygon edges. The assembly
 * attribute makes every test in the project run one after another, because they share open forms,
 * the clipboard and the registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Capturaya;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Capturaya.Tests
{
    // Trazos a mano alzada en coordenadas de pantalla (la y crece hacia abajo), con un temblor fijo.
    public class ShapesTests
    {
        static List<PointF> Hand(IEnumerable<PointF> pts, int seed = 1)
        {
            var r = new Random(seed);
            // Each coordinate moves by a value in [-1, 1), and the fixed seed keeps results the
            // same from run to run.
            return pts.Select(p => new PointF(p.X + (float)r.NextDouble() * 2 - 1, p.Y + (float)r.NextDouble() * 2 - 1)).ToList();
        }

        static List<PointF> Segment(PointF a, PointF b, int n)
        {
            // Returns n + 1 points, both ends included; n = 40 gives 41 points.
            return Enumerable.Range(0, n + 1).Select(i => new PointF(a.X + (b.X - a.X) * i / n, a.Y + (b.Y - a.Y) * i / n)).ToList();
        }

        static List<PointF> Path(params PointF[] v)
        {
            var r = new List<PointF>();
            // Each leg has 20 steps; later legs skip their first point so corners are not
            // repeated.
            for (int i = 0; i + 1 < v.Length; i++) r.AddRange(Segment(v[i], v[i + 1], 20).Skip(i == 0 ? 0 : 1));
            return r;
        }

        static List<PointF> Oval(float rx, float ry, double from = 0, double to = 2 * Math.PI, int n = 80)
        {
            // Angles go from from to to inclusive (dividing by n - 1) around (200, 200); a full
            // oval therefore ends exactly where it starts.
            return Enumerable.Range(0, n).Select(i => from + (to - from) * i / (n - 1))
                .Select(a => new PointF(200 + (float)(Math.Cos(a) * rx), 200 + (float)(Math.Sin(a) * ry))).ToList();
        }

        static List<PointF> Poly(params PointF[] v)
        {
            return Shapes.Densify(v.ToList());
        }

        static string Name(List<PointF> stroke, float k = 1)
        {
            // Null when the stroke is not recognised as any shape.
            return Shapes.Recognize(stroke, k)?.Name;
        }

        [Fact]
        public void OpenStrokesBecomeLineArrowCheckOrArc()
        {
            Assert.Equal("linea", Name(Hand(Segment(new PointF(10, 10), new PointF(210, 14), 40))));
            // A diagonal line followed by a short back-and-forth head at its end.
            Assert.Equal("flecha", Name(Hand(Path(new PointF(10, 210), new PointF(210, 10), new PointF(170, 12), new PointF(210, 10), new PointF(208, 50)))));
            Assert.Equal("visto", Name(Hand(Path(new PointF(10, 100), new PointF(50, 150), new PointF(150, 20)))));
            // Angles from π to 2π with y growing downward draw the upper half of a circle.
            Assert.Equal("arco", Name(Hand(Oval(100, 100, Math.PI, 2 * Math.PI))));
        }

        [Fact]
        public void NearlyDiagonalLineSnapsTo45DegreesKeepingStartAndLength()
        {
            // atan(156 / 146) is about 46.9°, close enough to 45° to snap.
            var stroke = Segment(new PointF(0, 0), new PointF(146, 156), 40);   // 46,9º
            Shapes.Result r = Shapes.Recognize(stroke);
            Assert.Equal("linea", r.Name);
            Assert.Equal(new PointF(0, 0), r.Points[0]);
            Assert.Equal(r.Points[1].X, r.Points[1].Y, 2);
            // The snapped line keeps the original length, about 213.7, to one decimal.
            Assert.Equal(Shapes.Dist(stroke[0], stroke[stroke.Count - 1]), Shapes.Dist(r.Points[0], r.Points[1]), 1);
        }

        [Fact]
        public void ClosedStrokesBecomePolygons()
        {
            Assert.Equal("triangulo", Name(Hand(Poly(new PointF(200, 50), new PointF(330, 270), new PointF(70, 270)))));
            Assert.Equal("rectangulo", Name(Hand(Poly(new PointF(50, 50), new PointF(350, 50), new PointF(350, 230), new PointF(50, 230)))));
            Assert.Equal("rombo", Name(Hand(Poly(new PointF(200, 40), new PointF(300, 200), new PointF(200, 360), new PointF(100, 200)))));
            // The bottom side (120..280) is shorter than the top (50..350), so this is neither a
            // rectangle nor a rhombus.
            Assert.Equal("cuadrilatero", Name(Hand(Poly(new PointF(50, 50), new PointF(350, 50), new PointF(280, 220), new PointF(120, 220)))));
        }

        [Fact]
        public void RoundAndFancyStrokesBecomeCircleEllipseStarOrHeart()
        {
            Assert.Equal("circulo", Name(Hand(Oval(120, 115))));
            Assert.Equal("elipse", Name(Hand(Oval(160, 70))));
            // Taking vertices 0, 2, 4, 1, 3 draws the five-pointed star in one stroke; y is
            // flipped into screen coordinates.
            Assert.Equal("estrella", Name(Hand(Poly(Enumerable.Range(0, 5).Select(k => Shapes.RegularVertex(k * 2 % 5, 5, 150)).Select(p => new PointF(200 + p.X, 200 - p.Y)).ToArray()))));
            // The well-known parametric heart curve, scaled by 8, centred at (200, 200) and
            // flipped so the point faces down.
            var heart = Enumerable.Range(0, 120).Select(i => i / 120.0 * 2 * Math.PI).Select(a => new PointF(
                200 + (float)(16 * Math.Pow(Math.Sin(a), 3)) * 8,
                200 - (float)(13 * Math.Cos(a) - 5 * Math.Cos(2 * a) - 2 * Math.Cos(3 * a) - Math.Cos(4 * a)) * 8));
            Assert.Equal("corazon", Name(Hand(heart)));
        }

        /// <summary>
        /// Thirty copies of (5, 5) followed by a 3-step segment give (5, 5), about (36.7, 5),
        /// (68.3, 5) and (100, 5): only four distinct points.
        /// </summary>
        [Fact]
        public void RefusesWhatIsNoShape()
        {
            // Menos de cinco puntos distintos: un cursor quieto repite el mismo.
            Assert.Null(Name(Enumerable.Repeat(new PointF(5, 5), 30).Concat(Segment(new PointF(5, 5), new PointF(100, 5), 3)).ToList()));
            // Demasiado pequeño para la escala: 20 px valen con k = 1, no con k = 2.
            var small = Segment(new PointF(0, 0), new PointF(20, 0), 20);
            Assert.Equal("linea", Name(small, 1));
            // The same 20-pixel line is too small once the scale k doubles.
            Assert.Null(Name(small, 2));
            // Un garabato en zigzag no es ninguna figura.
            Assert.Null(Name(Path(new PointF(0, 0), new PointF(40, 120), new PointF(80, 0), new PointF(120, 120), new PointF(160, 0), new PointF(200, 120), new PointF(240, 0))));
        }
    }
}
