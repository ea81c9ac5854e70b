/*
 * Draws a slowly spinning 3D preview of a vegetation model as filled triangles on a sky-and-ground
 * backdrop. Mostrar flattens every group's faces into coloured triangles, thins them past a cap,
 * and measures height and horizontal radius for scaling. It runs the 60 ms timer only when there
 * is something to draw. Each tick turns the view by 0.035 rad and repaints. OnPaint rotates the
 * triangles about the vertical axis, tilts and projects them, shades them by face normal unless
 * the model's colours are final, and fills them back to front. With no triangles it shows the
 * notice text instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD.Ui;

/// <summary>Prévia 3D giratória do modelo.</summary>
public class PreviaPlanta : Control
{
    private List<(double[] a, double[] b, double[] c, Color cor)> _tri = new();
    /// <summary>
    /// _ang is the spin angle in radians. _alt is the model's z extent and _raio its largest
    /// distance from the z axis; both start at 1 so the scale in OnPaint stays finite.
    /// </summary>
    private double _ang = 0.6, _alt = 1, _raio = 1;
    /// <summary>
    /// When true, the model's colours are drawn unshaded and the triangle cap rises from 12000 to
    /// 26000.
    /// </summary>
    private bool _plano;
    private string _aviso = "Escolha uma espécie para ver a prévia 3D";
    private readonly System.Windows.Forms.Timer _giro = new() { Interval = 60 };

    public PreviaPlanta()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(234, 240, 246);
        // At 0.035 rad per 60 ms tick, a full turn takes about 180 ticks, roughly 10.8 s.
        _giro.Tick += (s, e) => { _ang += 0.035; Invalidate(); };
        Disposed += (s, e) => _giro.Dispose();
    }

    public void Mostrar(ConversorVegetacao.Modelo m, string aviso = null)
    {
        _tri.Clear();
        // The notice is replaced even by null, and a null model clears the preview.
        _aviso = aviso;
        _plano = m != null && m.CoresFinais;
        if (m != null)
        {
            foreach (var g in m.Grupos)
            foreach (var f in g.F)
            {
                // Faces whose vertex index is at or past the group's vertex count are skipped.
                if (f[0] >= g.V.Count || f[1] >= g.V.Count || f[2] >= g.V.Count) continue;
                _tri.Add((g.V[f[0]], g.V[f[1]], g.V[f[2]], Color.FromArgb(g.R, g.G, g.B)));
            }
            int teto = _plano ? 26000 : 12000;
            if (_tri.Count > teto)
            {
                // Subamostra aleatória para o controle não engasgar
                var r = new Random(1);
                // Each triangle is kept with probability teto/count, so roughly teto survive. Seed
                // 1 keeps the same selection for the same model; for example, 24000 triangles with
                // a cap of 12000 gives p = 0.5.
                _tri = _tri.Where(_ => r.NextDouble() < teto / (double)_tri.Count).ToList();
            }
            var pontos = _tri.SelectMany(t => new[] { t.a, t.b, t.c }).ToList();
            if (pontos.Count > 0)
            {
                // The 1e-6 floor keeps the scale division finite for a flat or point-like model.
                _alt = Math.Max(1e-6, pontos.Max(p => p[2]) - pontos.Min(p => p[2]));
                // The radius is measured from the z axis through the origin, which is also where
                // OnPaint centres the drawing.
                _raio = Math.Max(1e-6, pontos.Max(p => Math.Sqrt(p[0] * p[0] + p[1] * p[1])));
            }
        }
        if (_tri.Count > 0) _giro.Start();
        else _giro.Stop();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        using (var chao = new SolidBrush(Color.FromArgb(201, 216, 184)))
            g.FillRectangle(chao, 0, Height * 0.78f, Width, Height * 0.22f);

        if (_tri.Count == 0)
        {
            TextRenderer.DrawText(g, _aviso ?? "", new Font("Segoe UI", 9f), ClientRectangle,
                Color.FromArgb(64, 83, 111), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        double ca = Math.Cos(_ang), sa = Math.Sin(_ang);
        double inclinacao = 0.22;
        double ce = Math.Cos(inclinacao), se = Math.Sin(inclinacao);
        // The radius fills 42% of the width on each side and the height fills 72%. For example,
        // with width 300, height 200, radius 2 and height extent 4, min(63, 36) gives a scale of
        // 36.
        double esc = Math.Min(Width * 0.42 / _raio, Height * 0.72 / _alt);
        // z = 0 sits 86% of the way down, inside the ground band painted from 78%.
        float cx = Width / 2f, baseY = Height * 0.86f;
        double[] luz = new[] { 0.35, -0.45, 0.82 };
        double nl = Math.Sqrt(luz.Sum(x => x * x));
        luz = luz.Select(x => x / nl).ToArray();

        (PointF p, double prof) Projetar(double[] v)
        {
            double x1 = v[0] * ca - v[1] * sa;
            double y1 = v[0] * sa + v[1] * ca;
            double z = v[2];
            // Depth along the tilted view direction, where a larger value is farther away and is
            // drawn earlier.
            double prof = y1 * ce - z * se;
            float x = cx + (float)(x1 * esc);
            float y = baseY - (float)((z * ce + y1 * se) * esc);
            return (new PointF(x, y), prof);
        }

        var desenho = new List<(PointF[] pts, double prof, Color cor)>(_tri.Count);
        foreach (var t in _tri)
        {
            var (p1, pr1) = Projetar(t.a);
            var (p2, pr2) = Projetar(t.b);
            var (p3, pr3) = Projetar(t.c);
            double ux = t.b[0] - t.a[0], uy = t.b[1] - t.a[1], uz = t.b[2] - t.a[2];
            double vx = t.c[0] - t.a[0], vy = t.c[1] - t.a[1], vz = t.c[2] - t.a[2];
            // The face normal is the cross product (b−a)×(c−a). It is then rotated by the same
            // spin as the vertices, so the light stays fixed relative to the viewer.
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double mg = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            double rx = mg > 0 ? (nx * ca - ny * sa) / mg : 0;
            double ry = mg > 0 ? (nx * sa + ny * ca) / mg : 0;
            // Degenerate triangles with a zero-length normal are treated as facing straight up.
            double rz = mg > 0 ? nz / mg : 1;
            // Abs lights both sides alike whatever the winding, so brightness runs from 0.5 to
            // 1.0.
            double sombra = _plano ? 1.0 : (0.5 + 0.5 * Math.Abs(rx * luz[0] + ry * luz[1] + rz * luz[2]));
            Color cor = Color.FromArgb((int)Math.Min(255, t.cor.R * sombra), (int)Math.Min(255, t.cor.G * sombra), (int)Math.Min(255, t.cor.B * sombra));
            desenho.Add((new[] { p1, p2, p3 }, (pr1 + pr2 + pr3) / 3.0, cor));
        }
        // Painter's algorithm: the farthest triangles are filled first and nearer ones cover them.
        foreach (var f in desenho.OrderByDescending(x => x.prof))
        {
            using var brush = new SolidBrush(f.cor);
            g.FillPolygon(brush, f.pts);
        }
    }
}
