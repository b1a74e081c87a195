using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Capturaya
{
// Reconocimiento de dibujos a mano alzada en el estilo de Recognizer $1:
// resamplear la trayectoria, encontrar esquinas y clasificar.
//   abierta: línea recta, flecha, visto, arco.
//   cerrada: triángulo, rectángulo, rombo, cuadrilátero, círculo, elipse, estrella, corazón.
// Funciona con coordenadas de imagen o de pantalla, que cambian en la escala.
internal static class Shapes
{
    /// <summary>
    /// Points is the polyline to draw, and closed shapes end where they start.
    /// </summary>
    public sealed class Result
    {
        public string Name;
        public List<PointF> Points;
    }

    /// <summary>
    /// Points is the 64-point loop used for matching. Exact is the outline handed back. Both are in
    /// the unit box.
    /// </summary>
    private sealed class Template
    {
        public string Name;
        public List<PointF> Points;
        public List<PointF> Exact;
    }

    private const double Deg = Math.PI / 180.0;

    // Plantillas normalizadas; se crean la primera vez que se piden.
    static List<Template> templates;

    public static Result Recognize(IList<PointF> input, float k = 1f, bool yUp = false)
    {
        // Se quitan los puntos casi repetidos (cursor lento o quieto en un
        // extremo): no aportan nada a la forma del trazo.
        var pts = new List<PointF>();
        foreach (PointF p in input)
            if (pts.Count == 0 || Dist(pts[pts.Count - 1], p) > 0.5 * k)
                pts.Add(p);

        // Fewer than 5 distinct points cannot be classified.
        if (pts.Count < 5) return null;

        RectangleF bb = Bounds(pts);
        double diag = Hyp(bb.Width, bb.Height);
        // Every pixel threshold scales with k. With k = 2, strokes under 32 across are ignored.
        if (diag < 16 * k) return null;

        // Cerrada si el final vuelve cerca del principio después de recorrer
        // bastante más que la diagonal.
        double path = PathLength(pts), gap = Dist(pts[0], pts[pts.Count - 1]);
        // The closed test has two tiers, looser on the gap when the path is longer. With diag 100,
        // the stroke is closed if the ends are under 20 apart after more than 160 of travel, or
        // under 30 apart after more than 220.
        if ((gap < 0.20 * diag && path > 1.6 * diag) || (gap < 0.30 * diag && path > 2.2 * diag))
            return ClosedShape(TrimOverlap(pts), diag, yUp);

        return OpenShape(pts, diag, k, yUp);
    }

    // --- Forma abierta: línea, flecha, visto o arco ---------------------
    private static Result OpenShape(List<PointF> pts, double diag, float k, bool yUp)
    {
        PointF a = pts[0], b = pts[pts.Count - 1];
        double chord = Dist(a, b), len = PathLength(Smooth(pts));
        // A straight line needs a chord over half the diagonal, a deviation under 5% of the chord
        // plus 2k, and a smoothed length under 1.1 chords. With chord 200 and k = 1, that is under
        // 12 off and under 220 long.
        if (chord > 0.5 * diag && pts.Max(p => SegDist(p, a, b)) < 0.05 * chord + 2 * k && len < 1.1 * chord)
            return new Result { Name = "linea", Points = SnapLine(a, b) };

        List<PointF> r = Resample(pts, 64);

        // The first non-null result wins, and the arc may also return null.
        return ArrowShape(r, diag, k) ?? CheckShape(r, diag, yUp) ?? ArcShape(r, k);
    }

    // Visto: un tramo corto que baja hasta el punto más bajo y otro más largo
    // que sube hasta acabar por encima del principio.
    private static Result CheckShape(List<PointF> r, double diag, bool yUp)
    {
        int low = 0;
        for (int i = 1; i < r.Count; i++)
            if (yUp ? r[i].Y < r[low].Y : r[i].Y > r[low].Y) low = i;
        // The lowest point needs at least three samples on each side.
        if (low <= 2 || low >= r.Count - 3) return null;

        PointF a = r[0], b = r[low], c = r[r.Count - 1];
        double shortLeg = Dist(a, b), longLeg = Dist(b, c);
        double ang = Angle(new PointF(a.X - b.X, a.Y - b.Y), new PointF(c.X - b.X, c.Y - b.Y));
        if (!(ang > 45 * Deg) || !(ang < 120 * Deg) || !(longLeg > 1.2 * shortLeg) || !(shortLeg > 0.15 * diag)) return null;

        // Which way is down depends on yUp. The end must also finish above the start.
        bool shape = yUp ? b.Y < a.Y && b.Y < c.Y && c.Y > a.Y
                         : b.Y > a.Y && b.Y > c.Y && c.Y < a.Y;
        if (!shape) return null;

        // The mean distance to the two legs must be under 5% of the diagonal, and the smoothed
        // path under 1.35 times the legs' sum.
        if (r.Sum(p => Math.Min(SegDist(p, a, b), SegDist(p, b, c))) / r.Count / diag >= 0.05
            || PathLength(Smooth(r)) >= 1.35 * (shortLeg + longLeg)) return null;

        return new Result { Name = "visto", Points = new List<PointF> { a, b, c } };
    }

    // Los múltiplos de 45º que se aceptan al enderezar una línea a mano alzada.
    // Suele llegar algo inclinada: se endereza solo si queda cerca de uno de estos.
    private static List<PointF> SnapLine(PointF a, PointF b)
    {
        double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
        double length = Dist(a, b), step = 45 * Deg, axis = Math.Round(ang / step) * step;
        // Within 4 degrees of a multiple of 45 the line is snapped: 43 degrees becomes 45, but 40
        // is kept as drawn.
        if (Math.Abs(ang - axis) >= 4 * Deg) return new List<PointF> { a, b };

        // Se conservan el punto de partida y la longitud; solo cambia la dirección.
        return new List<PointF> { a, new PointF((float)(a.X + Math.Cos(axis) * length), (float)(a.Y + Math.Sin(axis) * length)) };
    }

    // Flecha a mano: rabito hasta una punta que retrocede a los lados.
    private static Result ArrowShape(List<PointF> r, double diag, float k)
    {
        List<PointF> s = Simplify(r, 0.06 * diag);
        if (s.Count < 3 || s.Count > 6) return null;
        PointF tail = s[0], tip = s[1];
        double shaft = Dist(tail, tip);
        // The first simplified segment is the shaft, so an arrow is only recognised when drawn
        // from tail to tip.
        if (shaft <= 0.55 * diag) return null;
        var head = s.Skip(1).ToList();
        if (PathLength(head) >= 1.20 * shaft || !head.All(p => Dist(p, tip) < 0.45 * shaft)) return null;
        // El rabito va recto hasta la punta.
        int ip = r.FindIndex(p => Dist(p, tip) < 0.5);
        if (ip >= 0 && r.Take(ip + 1).Max(p => SegDist(p, tail, tip)) >= 0.08 * shaft + 2 * k) return null;

        var back = new PointF(tail.X - tip.X, tail.Y - tip.Y);   // de la punta hacia la cola
        // At least one head vertex clear of the tip must point back within 75 degrees of the tail
        // direction, which is what makes a barb.
        if (!head.Skip(1).Where(p => Dist(p, tip) > 0.08 * shaft).Any(p =>
                Angle(new PointF(p.X - tip.X, p.Y - tip.Y), back) < 75 * Deg)) return null;

        // Barbs are 22% of the shaft, kept between 12k and 60k. With k = 1, a 100 shaft gets 22
        // and a 400 shaft gets 60. They sit 0.5 rad off the reversed shaft.
        double len = Math.Min(Math.Max(shaft * 0.22, 12 * k), 60 * k), ang = Math.Atan2(tip.Y - tail.Y, tip.X - tail.X);
        var w1 = new PointF((float)(tip.X - Math.Cos(ang - 0.5) * len), (float)(tip.Y - Math.Sin(ang - 0.5) * len));
        var w2 = new PointF((float)(tip.X - Math.Cos(ang + 0.5) * len), (float)(tip.Y - Math.Sin(ang + 0.5) * len));
        // The tip is repeated so the whole arrow draws as one polyline.
        return new Result { Name = "flecha", Points = new List<PointF> { tail, tip, w1, tip, w2 } };
    }

    // Arco: barrido sobre un circunferencia.
    private static Result ArcShape(List<PointF> r, float k)
    {
        PointF c; double R;
        if (!FitCircle(r, k, out c, out R)) return null;
        if (r.Sum(p => Math.Abs(Dist(p, c) - R)) / r.Count / R >= 0.06) return null;

        // El arco va en un único sentido: suma y no hay contravueltas.
        double total = 0, abs = 0, prev = Math.Atan2(r[0].Y - c.Y, r[0].X - c.X);
        foreach (var p in r.Skip(1))
        {
            double ang = Math.Atan2(p.Y - c.Y, p.X - c.X), d = ang - prev;
            // Each step is wrapped into ±π, so crossing the Atan2 seam does not count as a full
            // turn.
            if (d > Math.PI) d -= 2 * Math.PI; else if (d < -Math.PI) d += 2 * Math.PI;
            total += d; abs += Math.Abs(d); prev = ang;
        }
        double sweep = Math.Abs(total);
        // The sweep must be between 50 and 320 degrees. abs exceeding sweep by 15% or more means
        // the stroke doubled back.
        if (sweep <= 50 * Deg || sweep >= 320 * Deg || abs >= sweep * 1.15) return null;

        double a0 = Math.Atan2(r[0].Y - c.Y, r[0].X - c.X);
        // One segment per 5 degrees, with at least 12: a 180-degree arc gets 36 segments.
        int n = Math.Max(12, (int)(sweep / (5 * Deg)));
        var pts = new List<PointF>();
        for (int i = 0; i <= n; i++)
        {
            // The signed total keeps the drawn direction, and the arc starts at the first point's
            // angle on the fitted radius.
            double ang = a0 + total * i / n;
            pts.Add(new PointF((float)(c.X + Math.Cos(ang) * R), (float)(c.Y + Math.Sin(ang) * R)));
        }
        return new Result { Name = "arco", Points = pts };
    }

    // --- Forma cerrada: elipse, estrella, polígonos y plantillas -----------
    private static Result ClosedShape(List<PointF> pts, double diag, bool yUp)
    {
        if (pts.Count < 5) return null;
        // Closing the loop first lets resampling cover the last-to-first segment. The duplicate
        // end is then dropped, leaving 64 evenly spaced points.
        var loop = new List<PointF>(pts) { pts[0] };
        List<PointF> r = Resample(loop, 65);
        r.RemoveAt(r.Count - 1);

        // Primero la elipse, si encaja bien y no tiene más de cuatro esquinas.
        List<int> c = FindCorners(r);
        var ell = EllipseFit(r);   // (elipse, error medio relativo)
        // The strict ellipse test comes first, and a looser one runs last, after polygons and
        // templates have had their chance.
        if (ell != null && ell.Item2 < 0.05 && c.Count <= 4) return ell.Item1;

        // La estrella, antes que el poligono: sus picos forman un poligono estrellado que por las esquinas parece un pentagono.
        Result star = StarShape(r, c, diag, yUp);
        if (star != null) return star;

        if (c.Count >= 3 && c.Count <= 4)
        {
            var poly = c.Select(i => r[i]).ToList();
            // The mean distance to the corner polygon must be under 4% of the diagonal, and the
            // polygon must not cross itself.
            double err = r.Sum(p => PolyDist(p, poly)) / r.Count / diag;
            if (err < 0.04 && IsSimple(poly))
            {
                if (poly.Count == 3)
                    return new Result { Name = "triangulo", Points = Closed(poly) };

                bool diamond;
                // Rectangle runs before Rhombus and can itself return a diamond when a square sits
                // near 45 degrees.
                List<PointF> rect = Rectangle(poly, out diamond);
                if (rect != null) return new Result { Name = diamond ? "rombo" : "rectangulo", Points = Closed(rect) };

                List<PointF> rhombus = Rhombus(poly);
                if (rhombus != null)
                    return new Result { Name = "rombo", Points = Closed(rhombus) };

                return new Result { Name = "cuadrilatero", Points = Closed(poly) };   // irregular o trapecio
            }
        }

        // Lo que no se deja plegar por las esquinas se compara con las plantillas.
        Result tpl = MatchTemplates(r, yUp);
        if (tpl != null) return tpl;

        List<PointF> byAxes = RhombusByAxes(r, diag);
        if (byAxes != null) return new Result { Name = "rombo", Points = Closed(byAxes) };

        // Por último, la elipse con más tolerancia.
        if (c.Count <= 4 && ell != null && ell.Item2 < 0.08)
            return ell.Item1;

        return null;
    }

    // Estrella a mano. Si tiene cinco esquinas claras que unidas en orden se
    // cruzan, se reconstruye con ellas; si no, los picos son máximos del radio
    // respecto al centro y los valles, mínimos.
    private static Result StarShape(List<PointF> r, List<int> corners, double diag, bool yUp)
    {
        int n = r.Count;

        PointF Center(List<PointF> p) => new PointF(p.Average(q => q.X), p.Average(q => q.Y));

        // Orienta el ángulo para que una punta mire hacia arriba si le faltan menos de 15º.
        double SnapUp(double a, double period)
        {
            double up = yUp ? Math.PI / 2 : -Math.PI / 2;
            // The offset from straight up is rounded to a whole period. With 72 degrees, any of
            // the five tips can be the one turned upward.
            double snapped = up + Math.Round((a - up) / period) * period;
            return Math.Abs(a - snapped) < 15 * Deg ? snapped : a;
        }

        // Giro del trazo en el punto i, medido a cuatro puntos a cada lado.
        double Turn(int i)
        {
            PointF prev = r[(i - 4 + n) % n], cur = r[i], next = r[(i + 4) % n];
            return Angle(new PointF(cur.X - prev.X, cur.Y - prev.Y), new PointF(next.X - cur.X, next.Y - cur.Y));
        }

        if (corners.Count == 5)
        {
            var tips = corners.Select(i => r[i]).ToList();
            double err = r.Sum(p => PolyDist(p, tips)) / n / diag;

            // Cada punta es un quiebro cerrado (más de 100º de giro).
            bool sharp = corners.All(i => Turn(i) > 100 * Deg);
            // Five corners with a small fit error, each turning more than 100 degrees, and edges
            // that cross when joined in order.
            if (err < 0.05 && sharp && !IsSimple(tips))   // unidas en orden, las puntas se cruzan
            {
                var c0 = Center(tips);
                double Rt = tips.Average(p => Dist(p, c0)), a0 = SnapUp(Math.Atan2(tips[0].Y - c0.Y, tips[0].X - c0.X), 72 * Deg);
                // Visiting the regular pentagon's vertices in the order 0, 2, 4, 1, 3 joins every
                // second one, giving the five-pointed outline.
                var pentagram = new[] { 0, 2, 4, 1, 3 }.Select(k => P(c0.X + Math.Cos(a0 + k * 2 * Math.PI / 5) * Rt,
                                                                      c0.Y + Math.Sin(a0 + k * 2 * Math.PI / 5) * Rt)).ToList();
                return new Result { Name = "estrella", Points = Closed(pentagram) };
            }
        }

        // Los picos son máximos locales del radio por encima de la media.
        PointF c = Center(r);
        var ds = r.Select(p => Dist(p, c)).ToList();

        // Suavizado para que el ruido del trazo no invente picos falsos.
        var sm = Enumerable.Range(0, n).Select(i => Enumerable.Range(-2, 5).Sum(k => ds[(i + k + n) % n]) / 5).ToList();
        double avg = sm.Average();
        var peaks = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (sm[i] <= avg) continue;
            bool max = true;
            for (int k = -3; k <= 3 && max; k++)
                if (k != 0 && (sm[(i + k + n) % n] > sm[i] || (sm[(i + k + n) % n] == sm[i] && k < 0))) max = false;
            if (max) peaks.Add(i);
        }
        if (peaks.Count != 5) return null;

        // Radio mínimo entre cada pico y el siguiente.
        var vr = new List<double>();
        for (int v = 0; v < 5; v++)
        {
            int vi = peaks[v], gap = (peaks[(v + 1) % 5] - vi + n) % n;
            double m = double.MaxValue;
            // Peaks are in increasing index order. The gap wraps modulo n, so the last peak's
            // valley runs on to the first.
            for (int k = 0; k <= gap; k++) m = Math.Min(m, sm[(vi + k) % n]);
            vr.Add(m);
        }
        // Outer radius comes from the raw distances at the peaks, inner from the smoothed minima.
        // A valley ratio below 0.7 and peak gaps near 72 degrees (between 45 and 100) separate a
        // star from a wobbly circle.
        double R0 = peaks.Average(i => ds[i]), r0 = vr.Average();
        var angs = peaks.Select(i => Math.Atan2(r[i].Y - c.Y, r[i].X - c.X)).ToList();
        bool alternating = Enumerable.Range(0, 5).All(k =>
        {
            double d = Math.Abs(angs[(k + 1) % 5] - angs[k]);
            if (d > Math.PI) d = 2 * Math.PI - d;
            return d > 45 * Deg && d < 100 * Deg;
        });

        if (!(r0 / R0 < 0.7 && alternating)) return null;

        // Sentido de giro de los picos.
        double a1 = SnapUp(angs[0], 72 * Deg), step = angs[1] - angs[0];
        if (step > Math.PI) step -= 2 * Math.PI; else if (step < -Math.PI) step += 2 * Math.PI;
        // The direction is taken from the first two peaks, so the rebuilt outline goes round the
        // same way as the stroke.
        double dir = step >= 0 ? 1 : -1;

        var outline = Enumerable.Range(0, 10).Select(k =>
        {
            // Ten points 36 degrees apart alternate between the outer and inner radius, starting
            // on a tip.
            double a = a1 + dir * k * Math.PI / 5, rad = k % 2 == 0 ? R0 : r0;
            return P(c.X + Math.Cos(a) * rad, c.Y + Math.Sin(a) * rad);
        }).ToList();
        return new Result { Name = "estrella", Points = Closed(outline) };
    }

    // Plantillas de formas que no se reconocen por esquinas (el corazón).
    private static List<Template> Templates()
    {
        // Built on first use and kept in the static field afterwards.
        if (templates != null) return templates;
        // Curva clásica del corazón.
        var heart = Enumerable.Range(0, 200).Select(i =>
        {
            double a = i / 200.0 * 2 * Math.PI;
            return new PointF((float)(16 * Math.Pow(Math.Sin(a), 3)),
                              (float)(13 * Math.Cos(a) - 5 * Math.Cos(2 * a) - 2 * Math.Cos(3 * a) - Math.Cos(4 * a)));
        }).ToList();

        templates = new List<Template> { MakeTemplate("corazon", heart) };
        return templates;
    }

    // Devuelve la plantilla que mejor se parece a la figura, girada como la haya dibujado la mano.
    // Se prueban pequeños giros (hasta ±0,3 rad) porque la mano rara vez dibuja la forma recta.
    private static Result MatchTemplates(List<PointF> r0, bool yUp)
    {
        double cx = r0.Average(p => p.X), cy = r0.Average(p => p.Y);
        Result best = null;
        double bestScore = double.PositiveInfinity;
        for (int j = -3; j <= 3; j++)
        {
            double a = j * 0.1;
            // The stroke is turned about its centroid in steps of 0.1 rad up to ±0.3. The match is
            // turned back by the opposite angle so the result follows the hand's tilt.
            var rot = r0.Select(p => new PointF(
                (float)(cx + (p.X - cx) * Math.Cos(a) - (p.Y - cy) * Math.Sin(a)),
                (float)(cy + (p.X - cx) * Math.Sin(a) + (p.Y - cy) * Math.Cos(a)))).ToList();
            double score;
            Result m = MatchTemplatesOnce(rot, yUp, out score);
            if (m != null && score < bestScore)
            {
                bestScore = score;
                best = new Result
                {
                    Name = m.Name,
                    Points = m.Points.Select(p => P(cx + (p.X - cx) * Math.Cos(-a) - (p.Y - cy) * Math.Sin(-a),
                                                    cy + (p.X - cx) * Math.Sin(-a) + (p.Y - cy) * Math.Cos(-a))).ToList()
                };
            }
        }
        return best;
    }

    // Mejor forma por comparación en norma; null si nada es suficientemente
    // parecido para no tocarla
    private static Result MatchTemplatesOnce(List<PointF> r, bool yUp, out double score)
    {
        score = double.PositiveInfinity;
        float minX = r.Min(p => p.X), minY = r.Min(p => p.Y);
        float w = r.Max(p => p.X) - minX, h = r.Max(p => p.Y) - minY;
        // Width and height are scaled separately below, so the aspect ratio is lost. This guard
        // keeps only boxes over 4 on both sides whose long side is less than 2.2 times the short
        // one.
        if (w <= 4 || h <= 4 || Math.Max(w, h) / Math.Min(w, h) >= 2.2) return null;   // no se parece a ninguna plantilla
        var norm = r.Select(p => new PointF((p.X - minX) / w, (p.Y - minY) / h)).ToList();

        int n = norm.Count;
        Template bestT = null;
        double bestD = double.PositiveInfinity;
        foreach (var t in Templates())
        {
            // Las plantillas tienen la y hacia arriba: con yUp se usan tal cual
            // y si no, se invierten.
            var tp = yUp ? t.Points : t.Points.Select(p => new PointF(p.X, 1 - p.Y)).ToList();
            double best = double.PositiveInfinity;
            // Se prueban los dos sentidos de recorrido y todos los puntos de partida.
            foreach (int dir in new[] { 1, -1 })
                for (int s = 0; s < n; s++)
                {
                    double d = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // The stroke and template must hold the same point count, because the
                        // stroke index runs to n while the template index wraps modulo n.
                        // ClosedShape and MakeTemplate both produce 64.
                        PointF q = tp[((s + dir * i) % n + n) % n];
                        d += Hyp(norm[i].X - q.X, norm[i].Y - q.Y);
                        // Pruning is sound because d only grows, so a partial mean already above
                        // the best cannot end up lower.
                        if (d / n > best) break;   // ya es peor que la mejor encontrada
                    }
                    best = Math.Min(best, d / n);
                }
            if (best < bestD) { bestD = best; bestT = t; }
        }

        const double MaxError = 0.085;
        // A mean distance of 0.085 in the unit box is the acceptance limit. The exact outline is
        // scaled back into the stroke's box.
        if (bestT == null || bestD >= MaxError) return null;

        score = bestD;
        var exact = yUp ? bestT.Exact : bestT.Exact.Select(p => new PointF(p.X, 1 - p.Y)).ToList();
        return new Result { Name = bestT.Name, Points = Closed(exact.Select(p => new PointF(minX + p.X * w, minY + p.Y * h)).ToList()) };
    }

    // Rombo: cuatro lados parecidos y diagonales perpendiculares.
    private static List<PointF> Rhombus(List<PointF> q)
    {
        var sides = Enumerable.Range(0, 4).Select(i => Dist(q[i], q[(i + 1) % 4])).ToList();
        double avg = sides.Average();
        // Every side must be within 20% of the mean, and the diagonals within 15 degrees of
        // perpendicular.
        if (!sides.All(x => Math.Abs(x - avg) < 0.2 * avg)) return null;

        var d1 = new PointF(q[2].X - q[0].X, q[2].Y - q[0].Y);
        var d2 = new PointF(q[3].X - q[1].X, q[3].Y - q[1].Y);
        if (Math.Abs(Angle(d1, d2) - Math.PI / 2) >= 15 * Deg) return null;

        double cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
        double ang = Math.Atan2(d1.Y, d1.X);
        // el rombo se endereza si la diagonal está a menos de 8º de un eje

        double axis = Math.Round(ang / (Math.PI / 2)) * (Math.PI / 2);
        if (Math.Abs(ang - axis) < 8 * Deg) ang = axis;
        // The vertices are rebuilt from the half-diagonals along exact perpendicular axes through
        // the vertex average, keeping the drawn vertex order.
        double a = Hyp(d1.X, d1.Y) / 2, b = Hyp(d2.X, d2.Y) / 2;

        return new List<PointF>
        {
            P(cx + Math.Cos(ang)*a, cy + Math.Sin(ang)*a), P(cx + -Math.Sin(ang)*b, cy +  Math.Cos(ang)*b),
            P(cx - Math.Cos(ang)*a, cy - Math.Sin(ang)*a), P(cx - -Math.Sin(ang)*b, cy -  Math.Cos(ang)*b)
        };
    }

    private static PointF P(double x, double y) => new PointF((float)x, (float)y);

    // Un rombo dibujado sin ningún vértice que sobresalga: RDP no deja esquinas
    // en él. Las diagonales se buscan como ejes de inercia del trazo y el rombo
    // se acepta si el trazo queda muy cerca de sus lados.
    private static List<PointF> RhombusByAxes(List<PointF> r, double diag)
    {
        double n = r.Count;
        double cx = r.Average(p => p.X), cy = r.Average(p => p.Y);

        double sxx = 0, syy = 0, sxy = 0;
        foreach (var p in r)
        {
            double dx = p.X - cx, dy = p.Y - cy;
            sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
        }
        // Principal axis from the second moments, in radians.
        double ang = 0.5 * Math.Atan2(2 * sxy, sxx - syy);

        // Se endereza si el eje está a menos de 8º de la horizontal o la vertical.
        double axis = Math.Round(ang / (Math.PI / 2)) * (Math.PI / 2);
        if (Math.Abs(ang - axis) < 8 * Deg) ang = axis;
        double ux = Math.Cos(ang), uy = Math.Sin(ang), vx = -Math.Sin(ang), vy = Math.Cos(ang);
        var u = r.Select(p => (p.X - cx) * ux + (p.Y - cy) * uy).ToList();
        var v = r.Select(p => (p.X - cx) * vx + (p.Y - cy) * vy).ToList();
        double hu = (u.Max() - u.Min()) / 2, hv = (v.Max() - v.Min()) / 2;

        double mu = (u.Max() + u.Min()) / 2, mv = (v.Max() + v.Min()) / 2;
        double ccx = cx + ux * mu + vx * mv, ccy = cy + uy * mu + vy * mv;
        if (hu <= 4 || hv <= 4) return null;

        var poly = new List<PointF>
        {
            P(ccx + ux * hu, ccy + uy * hu), P(ccx + vx * hv, ccy + vy * hv),
            P(ccx - ux * hu, ccy - uy * hu), P(ccx - vx * hv, ccy - vy * hv)
        };

        // Accepted only if the mean distance to the sides is under 3% of the diagonal.
        return r.Sum(p => PolyDist(p, poly)) / n / diag < 0.03 ? poly : null;
    }

    private static List<PointF> Closed(List<PointF> p) { var l = new List<PointF>(p); l.Add(p[0]); return l; }

    // Quita el final que se solapa con el principio: corta en el punto del
    // último cuarto más cercano al inicio.
    private static List<PointF> TrimOverlap(List<PointF> pts)
    {
        // Only the last quarter is searched. With 100 points, the cut is the point among 75 to 99
        // nearest the start.
        int first = pts.Count * 3 / 4;
        if (first >= pts.Count - 1) return pts;
        int best = pts.Count - 1;
        double bd = Dist(pts[best], pts[0]);
        for (int i = first; i < pts.Count; i++)
        {
            double d = Dist(pts[i], pts[0]);
            if (d < bd) { bd = d; best = i; }
        }
        return pts.Take(best + 1).ToList();
    }

    // Media móvil: el ruido del trazo inventa quiebros que parecen esquinas.
    private static List<PointF> Smooth(List<PointF> p)
    {
        // Short lists come back as the same object. Endpoints are kept, and the window shrinks
        // near the ends.
        if (p.Count <= 4) return p;
        var sm = new List<PointF>(p.Count);
        for (int i = 0; i < p.Count; i++)
        {
            if (i == 0 || i == p.Count - 1) { sm.Add(p[i]); continue; }
            int lo = Math.Max(0, i - 2), hi = Math.Min(p.Count - 1, i + 2);
            double sx = 0, sy = 0;
            for (int j = lo; j <= hi; j++) { sx += p[j].X; sy += p[j].Y; }
            sm.Add(new PointF((float)(sx / (hi - lo + 1)), (float)(sy / (hi - lo + 1))));
        }
        return sm;
    }

    // Un polígono es simple si ningún par de lados no adyacentes se cruza.
    private static bool IsSimple(List<PointF> p)
    {
        int n = p.Count;
        // A triangle or anything smaller is always simple.
        if (n < 4) return true;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;         // adyacentes cerrados
                if (SegmentsCross(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n])) return false;
            }
        return true;
    }

    private static bool SegmentsCross(PointF a, PointF b, PointF c, PointF d)
    {
        double Side(PointF p, PointF q, PointF r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        // Strictly opposite sides only: touching or collinear segments do not count as crossing.
        return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
    }

    // Esquinas: puntos del perimetro donde el angulo del codo es máximo en su entorno
    private static List<int> FindCorners(List<PointF> r)
    {
        // The turn is measured 4 samples to each side. On the 64-point loop, that spans about an
        // eighth of the perimeter.
        int n = r.Count, k = 4;
        var ang = new double[n];
        for (int i = 0; i < n; i++)
        {
            PointF prev = r[(i - k + n) % n], cur = r[i], next = r[(i + k) % n];
            ang[i] = Angle(new PointF(cur.X - prev.X, cur.Y - prev.Y), new PointF(next.X - cur.X, next.Y - cur.Y));
        }
        var corners = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (ang[i] <= 55 * Deg) continue;
            bool isMax = true;
            for (int j = -k; j <= k && isMax; j++)
                if (j != 0 && (ang[(i + j + n) % n] > ang[i] || (ang[(i + j + n) % n] == ang[i] && j < 0))) isMax = false;
            if (isMax) corners.Add(i);
        }
        return corners;
    }

    // Cuadrilátero con los lados perpendiculares; si es un cuadrado girado unos 45º, rombo.
    private static List<PointF> Rectangle(List<PointF> q, out bool diamond)
    {
        diamond = false;
        for (int i = 0; i < 4; i++)
        {
            PointF prev = q[(i + 3) % 4], cur = q[i], next = q[(i + 1) % 4];
            if (Math.Abs(Angle(new PointF(prev.X - cur.X, prev.Y - cur.Y), new PointF(next.X - cur.X, next.Y - cur.Y)) - Math.PI / 2) > 20 * Deg) return null;
        }

        // Orientación del lado principal (multiplicada por 4 para que 0º y 90º cuenten igual)
        double sx = 0, sy = 0;
        for (int i = 0; i < 4; i++)
        {
            PointF p1 = q[i], p2 = q[(i + 1) % 4];
            double a = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X) * 4;
            double len = Dist(p1, p2);
            sx += Math.Cos(a) * len; sy += Math.Sin(a) * len;
        }
        // Sides are averaged at four times their angle, so sides at 0, 90, 180 and 270 degrees
        // pull the same way, weighted by length. Sides at 3 and 93 degrees both map to 12, giving
        // 3. The result lies within ±45 degrees, so snapping to 0 squares up vertical and
        // horizontal sides alike.
        double ang = Math.Atan2(sy, sx) / 4;
        // Una forma dibujada a mano casi nunca queda perfectamente recta: se endereza si le faltan menos de 7º.
        if (Math.Abs(ang) < 7 * Deg) ang = 0;

        double cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
        double ux = Math.Cos(ang), uy = Math.Sin(ang), vx = -Math.Sin(ang), vy = Math.Cos(ang);
        double hu = 0, hv = 0;
        foreach (var p in q)
        {
            double dx = p.X - cx, dy = p.Y - cy;
            hu += Math.Abs(dx * ux + dy * uy) / 4;
            hv += Math.Abs(dx * vx + dy * vy) / 4;
        }

        // Cuadrado: si los semiejes difieren menos de un 8 %, se igualan.
        bool square = false;
        // Semi-axes within 8% count as a square. Near 45 degrees, up to 20% is tolerated.
        if (Math.Abs(hu - hv) < 0.08 * Math.Max(hu, hv)) { double m = (hu + hv) / 2; hu = hv = m; square = true; }
        // Girado cerca de 45º se tolera hasta un 20 % de diferencia.
        bool diagonal = Math.Abs(Math.Abs(ang) - Math.PI / 4) < 10 * Deg;

        if (diagonal && !square && Math.Abs(hu - hv) < 0.20 * Math.Max(hu, hv))
        { double m = (hu + hv) / 2; hu = hv = m; square = true; }   // rombo redondeado
        diamond = square && diagonal;
        if (diamond)
        {
            // El rombo se deja exactamente a 45º.
            ang = ang < 0 ? -Math.PI / 4 : Math.PI / 4;
            ux = Math.Cos(ang); uy = Math.Sin(ang); vx = -Math.Sin(ang); vy = Math.Cos(ang);
        }

        // Corners come back in this fixed order around the centre, not in the order they were
        // drawn.
        return new List<(double, double)> { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(t =>
            new PointF((float)(cx + ux * hu * t.Item1 + vx * hv * t.Item2),
                       (float)(cy + uy * hu * t.Item1 + vy * hv * t.Item2))).ToList();
    }

    // Ajuste de elipse por momentos de segundo orden y por la caja sobre los
    // ejes principales; se queda con el que tiene menos error medio.
    private static Tuple<Result, double> EllipseFit(List<PointF> r)
    {
        int n = r.Count;
        double x0 = r.Average(p => p.X), y0 = r.Average(p => p.Y);
        // Eje principal
        double sxx = 0, syy = 0, sxy = 0;
        foreach (var p in r)
        {
            double a = p.X - x0, b = p.Y - y0;
            sxx += a * a; syy += b * b; sxy += a * b;
        }
        double phi = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        double ux = Math.Cos(phi), uy = Math.Sin(phi), vx = -Math.Sin(phi), vy = Math.Cos(phi);
        double u2 = 0, v2 = 0;
        foreach (var p in r)
        {
            double d1 = p.X - x0, d2 = p.Y - y0;
            double u = d1 * ux + d2 * uy, v = d1 * vx + d2 * vy;
            u2 += u * u; v2 += v * v;
        }
        // For points spread evenly in angle on an ellipse, the mean of u squared is a²/2, hence
        // sqrt(2·mean). A circle of radius 10 gives a mean of 50 and a radius of 10.
        double cx = x0, cy = y0, a0 = Math.Sqrt(2 * u2 / n), b0 = Math.Sqrt(2 * v2 / n);
        var acu = r.Select(p => (p.X - x0) * ux + (p.Y - y0) * uy).ToList();
        var acv = r.Select(p => (p.X - x0) * vx + (p.Y - y0) * vy).ToList();
        double ru = (acu.Max() - acu.Min()) / 2, rv = (acv.Max() - acv.Min()) / 2;
        double mu = (acu.Max() + acu.Min()) / 2, mv = (acv.Max() + acv.Min()) / 2;
        // The second candidate is centred on the middle of the extents, not on the centroid, so an
        // unevenly drawn loop does not pull it aside.
        double ecx = x0 + ux * mu + vx * mv, ecy = y0 + uy * mu + vy * mv;
        if (Math.Min(Math.Min(a0, b0), Math.Min(ru, rv)) <= 4) return null;
        Func<double, double, double, double, double> score = (ox, oy, ea, eb) =>
            r.Sum(p => { double dx = p.X - ox, dy = p.Y - oy;
                double u = dx * ux + dy * uy, v = dx * vx + dy * vy;
                // The score is 0 for a point exactly on the ellipse and grows with relative
                // distance from it, independent of size.
                return Math.Abs(Math.Sqrt(u * u / (ea * ea) + v * v / (eb * eb)) - 1); }) / n;   // distancia algebraica relativa
        double e1 = score(cx, cy, a0, b0);
        double e2 = score(ecx, ecy, ru, rv);
        if (e2 < e1) { cx = ecx; cy = ecy; a0 = ru; b0 = rv; e1 = e2; }   // quedarse con el mejor
        // Si los dos radios difieren menos de un 15 %, es un círculo.
        bool circle = Math.Max(a0, b0) / Math.Min(a0, b0) < 1.15;
        // A circle has no orientation, so phi is reset.
        if (circle) { b0 = a0 = (a0 + b0) / 2; phi = 0; }
        // Se endereza si el eje está a menos de 8º de la horizontal o la vertical.
        double axis = Math.Round(phi / (Math.PI / 2)) * (Math.PI / 2);
        if (Math.Abs(phi - axis) < 8 * Deg) phi = axis;

        double Cphi = Math.Cos(phi), Sphi = Math.Sin(phi);
        var pts = new List<PointF>();
        // i = 72 lands back on angle 2π, so the outline ends where it started.
        for (int i = 0; i <= 72; i++)
        {
            double ang = i / 72.0 * 2 * Math.PI;
            double ex = Math.Cos(ang) * a0, ey = Math.Sin(ang) * b0;
            pts.Add(new PointF((float)(cx + ex * Cphi - ey * Sphi), (float)(cy + ex * Sphi + ey * Cphi)));
        }
        return Tuple.Create(new Result { Name = circle ? "circulo" : "elipse", Points = pts }, e1);
    }

    // --- Utilidades geométricas ----------------------------------------
    public static double Dist(PointF a, PointF b) => Hyp(a.X - b.X, a.Y - b.Y);

    private static double Hyp(double x, double y) { return Math.Sqrt(x * x + y * y); }
    private static double Angle(PointF a, PointF b)
    {
        double la = Hyp(a.X, a.Y), lb = Hyp(b.X, b.Y);
        // A zero-length vector counts as no turn. The cosine is clamped because rounding can push
        // it just past ±1, where Acos yields NaN.
        if (la <= 0 || lb <= 0) return 0;
        return Math.Acos(Math.Min(1, Math.Max(-1, (a.X * b.X + a.Y * b.Y) / (la * lb))));
    }
    private static double PathLength(IList<PointF> p) { double l = 0; for (int i = 1; i < p.Count; i++) l += Dist(p[i - 1], p[i]); return l; }
    private static RectangleF Bounds(List<PointF> p) { float l = p.Min(q => q.X), r = p.Max(q => q.X), t = p.Min(q => q.Y), b = p.Max(q => q.Y); return new RectangleF(l, t, r - l, b - t); }
    private static double SegDist(PointF p, PointF a, PointF b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        if (l2 <= 0) return Dist(p, a);
        // Projection is clamped to the segment, so distances beyond the ends are measured to the
        // endpoints.
        double tt = Math.Min(1, Math.Max(0, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
        return Hyp(p.X - (a.X + tt * dx), p.Y - (a.Y + tt * dy));
    }
    /// <summary>
    /// Includes the closing edge from the last vertex to the first.
    /// </summary>
    private static double PolyDist(PointF p, List<PointF> poly) { double b = double.MaxValue; for (int i = 0; i < poly.Count; i++) b = Math.Min(b, SegDist(p, poly[i], poly[(i + 1) % poly.Count])); return b; }

    // Resamplea por longitud de arco a n puntos (plantilla de $1).
    public static List<PointF> Resample(IList<PointF> p, int n)
    {
        double length = PathLength(p);
        if (length <= 0 || n <= 1) return new List<PointF>(p);
        double step = length / (n - 1), acc = 0;
        var outp = new List<PointF> { p[0] };
        PointF prev = p[0];
        int i = 1;
        while (i < p.Count)
        {
            PointF cur = p[i];
            double d = Dist(prev, cur);
            if (acc + d >= step && d > 0)
            {
                double t = (step - acc) / d;
                var np = new PointF((float)(prev.X + t * (cur.X - prev.X)), (float)(prev.Y + t * (cur.Y - prev.Y)));
                // The inserted point becomes the new start, so one long segment can yield several
                // samples.
                outp.Add(np); prev = np; acc = 0;
            }
            else { acc += d; prev = cur; i++; }
        }
        while (outp.Count < n) outp.Add(p[p.Count - 1]);
        return outp.Take(n).ToList();
    }

    // Simplificación RDP: vértices reales del trazo.
    private static List<PointF> Simplify(List<PointF> p, double eps)
    {
        // Returns the same list object, not a copy.
        if (p.Count <= 2) return p;
        double maxD = 0; int idx = 0;
        for (int i = 1; i < p.Count - 1; i++) { double d = SegDist(p[i], p[0], p[p.Count - 1]); if (d > maxD) { maxD = d; idx = i; } }
        if (maxD <= eps) return new List<PointF> { p[0], p[p.Count - 1] };
        var left = Simplify(p.Take(idx + 1).ToList(), eps);
        var right = Simplify(p.Skip(idx).ToList(), eps);
        // The split point ends the left half and starts the right one, so one copy is removed.
        left.RemoveAt(left.Count - 1); left.AddRange(right);
        return left;
    }

    // Ajuste de circunferencia por mínimos cuadrados, para decidir si una línea abierta era un arco dibujado.
    private static bool FitCircle(List<PointF> p, float k, out PointF c, out double r)
    {
        c = PointF.Empty; r = 0;
        double n = p.Count, mx = p.Average(q => q.X), my = p.Average(q => q.Y);
        double Suu = 0, Svv = 0, Suv = 0, Suuu = 0, Svvv = 0, Suvv = 0, Svuu = 0;
        foreach (var q in p)
        {
            double u = q.X - mx, v = q.Y - my;
            Suu += u * u; Svv += v * v; Suv += u * v;
            Suuu += u * u * u; Svvv += v * v * v; Suvv += u * v * v; Svuu += v * u * u;
        }
        double det = Suu * Svv - Suv * Suv;
        // Near-zero determinant means the points are almost collinear and define no circle.
        if (Math.Abs(det) <= 1e-6) return false;
        double A = (Suuu + Suvv) / 2, B = (Svvv + Svuu) / 2;
        double u0 = (A * Svv - B * Suv) / det, v0 = (B * Suu - A * Suv) / det;
        // Radius squared is the centre offset squared plus the mean squared distance from the
        // centroid.
        r = Math.Sqrt(u0 * u0 + v0 * v0 + (Suu + Svv) / n);
        if (double.IsNaN(r) || double.IsInfinity(r) || r <= 4 * k) return false;
        c = new PointF((float)(u0 + mx), (float)(v0 + my));
        return true;
    }

    // Plantilla recortada (eje-alineada) y reescalada a [0,1]x[0,1] (plantilla de $1)
    private static Template MakeTemplate(string name, List<PointF> raw, List<PointF> exact = null)
    {
        float minX = raw.Min(p => p.X), minY = raw.Min(p => p.Y);
        float w = raw.Max(p => p.X) - minX, h = raw.Max(p => p.Y) - minY;
        List<PointF> Norm(List<PointF> l) => l.Select(p => new PointF((p.X - minX) / w, (p.Y - minY) / h)).ToList();
        // La curva se cierra antes de remuestrear, igual que un trazo cerrado.
        var norm = Norm(raw);
        var loop = new List<PointF>(norm) { norm[0] };
        var pts = Resample(loop, 65);
        // Dropping the repeated end leaves 64 points, the same count as the strokes compared
        // against it.
        pts.RemoveAt(pts.Count - 1);
        // Exact defaults to the raw curve, normalised with the same box as the matching points.
        return new Template { Name = name, Points = pts, Exact = Norm(exact ?? raw) };
    }

    // Vértice `k` de un polígono regular de `n` lados (k=0 arriba, con yUp).
    internal static PointF RegularVertex(int k, int n, double rad)
    {
        // k = 0 is at angle π/2, which points up only when Y grows upward.
        double a = Math.PI / 2 + k * 2 * Math.PI / n;
        return new PointF((float)(Math.Cos(a) * rad), (float)(Math.Sin(a) * rad));
    }

    // Reparte 20 puntos por lado a lo largo de un polígono cerrado.
    internal static List<PointF> Densify(List<PointF> v)
    {
        var r = new List<PointF>();
        for (int i = 0; i < v.Count; i++)
        {
            PointF a = v[i], b = v[(i + 1) % v.Count];
            // Each side contributes 20 points starting at its first vertex. The closing side is
            // included and no vertex repeats, so a square gives 80 points.
            for (int k = 0; k < 20; k++)
            {
                float t = k / 20f;
                r.Add(new PointF(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            }
        }
        return r;
    }
}
}
