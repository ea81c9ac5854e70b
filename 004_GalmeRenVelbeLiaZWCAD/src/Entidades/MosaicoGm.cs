using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>Montagem do mosaico .gm: lê os tiles do pacote e cola num PNG único
/// do mesmo tamanho do plano, logo a georreferência do plano vale para o PNG.</summary>
public static class MosaicoGm
{
    /// <summary>Costura os tiles do plano num PNG; devolve quantos foram colados.
    /// Tiles ausentes no pacote ficam transparentes (cobertura parcial).
    /// Com polígono, o que fica fora do contorno sai transparente.</summary>
    public static int Montar(PacoteGm pacote, PlanoMosaico plano, string destino)
    {
        // The canvas is exactly the plan size, so the tile offsets and the plan georeference map
        // 1:1 to PNG pixels.
        using var bmp = new Bitmap(plano.Largura, plano.Altura, PixelFormat.Format32bppArgb);
        int ok = 0;

        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent); // cantos sem tile (cobertura parcial) ficam vazios

            // Recorte do polígono: fora do contorno o mosaico fica totalmente
            // transparente.
            GraphicsPath caminho = null;
            // A polygon needs at least 3 vertices to enclose an area; with fewer there is no clip
            // and everything is drawn.
            if (pacote.Poligono.Count > 2)
            {
                double resX = (plano.Bbox.MaxX - plano.Bbox.MinX) / plano.Largura;
                double resY = (plano.Bbox.MaxY - plano.Bbox.MinY) / plano.Altura;
                var pontos = pacote.Poligono.Select(v =>
                    new PointF((float)((v.X - plano.Bbox.MinX) / resX),
                               (float)((plano.Bbox.MaxY - v.Y) / resY))).ToArray();
                caminho = new GraphicsPath();
                caminho.AddPolygon(pontos);
                // The clip is set before any tile is drawn, so pixels outside the polygon keep the
                // transparent clear colour.
                g.SetClip(caminho);
            }

            foreach (var tile in plano.Tiles)
            {
                byte[] bytes = pacote.LerTile(tile.Url);
                if (bytes is null || bytes.Length == 0) continue;
                try
                {
                    using var ms = new MemoryStream(bytes);
                    using var img = Image.FromStream(ms);
                    g.DrawImage(img, tile.DestinoX, tile.DestinoY, plano.TileWidth, plano.TileHeight);
                    ok++;
                }
                catch { /* tile corrompido: deixa o trecho transparente */ }
            }
            caminho?.Dispose();
        }

        // With no tile pasted nothing is written, so a previous file at destino is left as it was.
        if (ok > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            bmp.Save(destino, ImageFormat.Png);
        }
        return ok;
    }

    /// <summary>Versão por BLOCO da montagem para a ortofoto interativa: cobre só o
    /// retângulo do bloco, em resolução própria do zoom — o canvas nunca precisa do
    /// mosaico do município inteiro.</summary>
    public static int MontarBloco(PacoteGm pacote, string nivelId, double res,
        Bbox bloco, string destino, IList<PacoteGm.PontoGm> poligono = null)
    {
        // Polígono recebido tem prioridade; sem ele usa o do pacote, se houver.
        var poly = (poligono != null && poligono.Count > 2)
            ? poligono
            : (pacote.Poligono.Count > 2 ? pacote.Poligono : null);
        // Sizes are rounded, so a block that is not a multiple of res shifts the edge by up to
        // half a pixel.
        int largura = (int)Math.Round((bloco.MaxX - bloco.MinX) / res);
        int altura = (int)Math.Round((bloco.MaxY - bloco.MinY) / res);
        if (largura <= 0 || altura <= 0) return 0;

        double tileGeoW = res * pacote.TileLargura, tileGeoH = res * pacote.TileAltura;
        int colMin = (int)Math.Floor((bloco.MinX - pacote.OrigemX) / tileGeoW);
        // The 1e-6 keeps a block edge that lies exactly on a tile boundary from pulling in the
        // next column or row, which would only fall outside the canvas.
        int colMax = (int)Math.Floor((bloco.MaxX - 1e-6 - pacote.OrigemX) / tileGeoW);
        // Rows are counted downward from OrigemY, so the top row comes from MaxY. E.g.
        // OrigemY=1000, tileGeoH=256, MaxY=500: row 1.
        int linMin = (int)Math.Floor((pacote.OrigemY - bloco.MaxY) / tileGeoH);
        int linMax = (int)Math.Floor((pacote.OrigemY - bloco.MinY - 1e-6) / tileGeoH);

        int ok = 0;
        using var bmp = new Bitmap(largura, altura, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);

            GraphicsPath caminho = null;
            if (poly != null)
            {
                var pontos = poly.Select(v =>
                    new PointF((float)((v.X - bloco.MinX) / res),
                               (float)((bloco.MaxY - v.Y) / res))).ToArray();
                caminho = new GraphicsPath();
                caminho.AddPolygon(pontos);
                g.SetClip(caminho);
            }

            for (int lin = linMin; lin <= linMax; lin++)
                for (int col = colMin; col <= colMax; col++)
                {
                    byte[] bytes = pacote.LerTile(PacoteGm.ChaveTile(nivelId, lin, col));
                    if (bytes is null || bytes.Length == 0) continue;
                    int destX = (int)Math.Round((pacote.OrigemX + col * tileGeoW - bloco.MinX) / res);
                    int destY = (int)Math.Round((bloco.MaxY - (pacote.OrigemY - lin * tileGeoH)) / res);
                    try
                    {
                        using var ms = new MemoryStream(bytes);
                        using var img = Image.FromStream(ms);
                        // Tiles are drawn at native pixel size, so res must match the zoom level
                        // nivelId belongs to, or they leave gaps or overlap.
                        g.DrawImage(img, destX, destY, pacote.TileLargura, pacote.TileAltura);
                        ok++;
                    }
                    catch { /* tile corrompido: deixa transparente */ }
                }
            caminho?.Dispose();
        }

        if (ok > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            bmp.Save(destino, ImageFormat.Png);
        }
        return ok;
    }
}
