// Stand-in for the E57 reader program (e57host) that Core.Formatos.E57Externo starts beside the
// plug-in, with the two calls it makes:
//   index <file.e57> <data folder>   each image of images2D with a spherical JPEG/PNG is a bubble:
//       its image goes to bubble_<i>.jpg|png and manifest.json lists them (index, name, image,
//       projection, pixel size, origin, rotation and point count, what bubble.html and the plug-in
//       read), written last, as the mark of a whole index.
//   cloud <file.e57> <i> <out.bin> <max>   the points of bubble i's scan (the data3D its image names
//       in associatedData3DGuid, or the one at the same place), at most max of them, as
//       int32 count, float64 origin x y z (the bubble's), then count × float32 x y z less that origin.
// Coordinates are the file's (metres); a scan's own pose takes its points there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.Stubs.E57Host
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 3 && args[0] == "index")
                    Indexar(args[1], args[2]);
                else if (args.Length >= 5 && args[0] == "cloud")
                    Nuvem(args[1], int.Parse(args[2]), args[3], int.Parse(args[4]));
                else
                {
                    Console.Error.WriteLine("uso: VelbeLia.E57Host.exe index <e57> <pasta> | cloud <e57> <indice> <saida.bin> <max pontos>");
                    return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>Uma imagem do images2D que vira bubble: o nó, a representação esférica e o blob da imagem.</summary>
        sealed class Bolha
        {
            public XElement No, Repr, Blob;
            public string Extensao;
        }

        static List<Bolha> Bolhas(ArquivoE57 e57)
        {
            var r = new List<Bolha>();
            foreach (XElement img in e57.Filhos("images2D"))
            {
                XElement rep = ArquivoE57.Filho(img, "sphericalRepresentation");
                XElement blob = ArquivoE57.Filho(rep, "jpegImage") ?? ArquivoE57.Filho(rep, "pngImage");
                if (blob != null)
                    r.Add(new Bolha { No = img, Repr = rep, Blob = blob, Extensao = blob.Name.LocalName == "pngImage" ? ".png" : ".jpg" });
            }
            return r;
        }

        static string Texto(XElement e, string nome) => ArquivoE57.Filho(e, nome)?.Value.Trim();

        /// <summary>O scan de uma bolha: o data3D que a imagem nomeia; sem nome, o da mesma posição.</summary>
        static XElement Scan(ArquivoE57 e57, List<Bolha> bolhas, int i)
        {
            var scans = e57.Filhos("data3D").ToList();
            string guid = Texto(bolhas[i].No, "associatedData3DGuid");
            if (!string.IsNullOrEmpty(guid)) return scans.FirstOrDefault(s => Texto(s, "guid") == guid);
            return i < scans.Count ? scans[i] : null;
        }

        static void Indexar(string arquivo, string pasta)
        {
            Directory.CreateDirectory(pasta);
            string manifesto = Path.Combine(pasta, "manifest.json");
            if (File.Exists(manifesto)) File.Delete(manifesto);
            using (var e57 = new ArquivoE57(arquivo))
            {
                List<Bolha> bolhas = Bolhas(e57);
                Console.WriteLine(bolhas.Count + " imagem(ns) panorâmica(s) em " + Path.GetFileName(arquivo));
                if (bolhas.Count == 0) return;
                var itens = new JObject[bolhas.Count];
                for (int i = 0; i < bolhas.Count; i++)
                {
                    Bolha b = bolhas[i];
                    string nome = "bubble_" + i + b.Extensao;
                    File.WriteAllBytes(Path.Combine(pasta, nome), e57.Blob(b.Blob));
                    double[] pose = ArquivoE57.Pose(b.No);
                    XElement scan = Scan(e57, bolhas, i);
                    var item = new JObject
                    {
                        ["indice"] = i,
                        ["nome"] = Texto(b.No, "name") ?? nome,
                        ["imagem"] = nome,
                        ["projecao"] = "esferica",
                        ["pixelLargura"] = ArquivoE57.Num(b.Repr, "pixelWidth"),
                        ["pixelAltura"] = ArquivoE57.Num(b.Repr, "pixelHeight"),
                        ["origem"] = new JObject { ["x"] = pose[4], ["y"] = pose[5], ["z"] = pose[6] },
                        ["rotacao"] = new JObject { ["w"] = pose[0], ["x"] = pose[1], ["y"] = pose[2], ["z"] = pose[3] },
                        ["pontos"] = (long?)(double?)ArquivoE57.Filho(scan, "points")?.Attribute("recordCount") ?? 0,
                    };
                    itens[i] = item;
                    Console.WriteLine("bubble " + i + ": " + item["nome"]);
                }
                File.WriteAllText(manifesto, new JObject { ["bubbles"] = new JArray(itens) }.ToString());
            }
        }

        static void Nuvem(string arquivo, int indice, string saida, int max)
        {
            using (var e57 = new ArquivoE57(arquivo))
            {
                List<Bolha> bolhas = Bolhas(e57);
                if (indice < 0 || indice >= bolhas.Count) throw new ArgumentException("não há bubble " + indice + " (o E57 tem " + bolhas.Count + ")");
                XElement scan = Scan(e57, bolhas, indice);
                XElement pontos = ArquivoE57.Filho(scan, "points");
                if (pontos == null) throw new InvalidDataException("o bubble " + indice + " não tem nuvem de pontos no E57");
                double[] pose = ArquivoE57.Pose(scan), orig = ArquivoE57.Pose(bolhas[indice].No).Skip(4).ToArray();
                long total = (long)(double)pontos.Attribute("recordCount");
                long passo = Math.Max(1, (total + max - 1) / Math.Max(1, max)), k = 0;
                int escritos = 0;
                string tmp = saida + ".tmp";
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(0);
                    foreach (double o in orig) w.Write(o);
                    e57.Registros(pontos, new[] { "cartesianX", "cartesianY", "cartesianZ", "cartesianInvalidState" }, r =>
                    {
                        // Um a cada passo; o que o scanner marcou inválido (estado diferente de 0) fica de fora.
                        if (k++ % passo != 0 || escritos >= max || r[3] > 0 || double.IsNaN(r[0])) return;
                        ArquivoE57.Transformar(pose, r[0], r[1], r[2], out double x, out double y, out double z);
                        w.Write((float)(x - orig[0])); w.Write((float)(y - orig[1])); w.Write((float)(z - orig[2]));
                        escritos++;
                    });
                    w.Seek(0, SeekOrigin.Begin);
                    w.Write(escritos);
                }
                if (File.Exists(saida)) File.Delete(saida);
                File.Move(tmp, saida);
                Console.WriteLine(escritos + " de " + total + " ponto(s) do bubble " + indice + " em " + Path.GetFileName(saida));
            }
        }
    }
}
