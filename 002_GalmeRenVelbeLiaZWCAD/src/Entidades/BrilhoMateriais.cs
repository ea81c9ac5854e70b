using System;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>Brilho das malhas coloridas pela foto: um multiplicador (0.2 a 1) aplicado às
    /// cores dos materiais "GeoMun_Cor_*", guardado num arquivo para os próximos modelos.</summary>
    public static class BrilhoMateriais
    {
        private const double Inicial = 0.52;

        private static string Arq()
        {
            var pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalmeRen", "VelbeLia");
            try { Directory.CreateDirectory(pasta); } catch { }
            return Path.Combine(pasta, "bricscad-brilho.txt");
        }

        /// <summary>Multiplicador aplicado às cores da foto (0.2 a 1; 1 = cor da foto pura).</summary>
        public static double Padrao
        {
            get
            {
                try
                {
                    if (File.Exists(Arq()))
                    {
                        double v;
                        if (double.TryParse(File.ReadAllText(Arq()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                            return Math.Max(0.2, Math.Min(1.0, v));
                    }
                }
                catch { }
                return Inicial;
            }
        }

        public static void Gravar(double v)
        {
            try { File.WriteAllText(Arq(), v.ToString("0.00", CultureInfo.InvariantCulture)); }
            catch { }
        }

        /// <summary>Cor para o import: cada canal multiplicado pelo brilho atual.</summary>
        public static EntityColor Cor(byte r, byte g, byte b)
        {
            var k = Padrao;
            // Padrao is at most 1, so the rounded product stays within a byte.
            return new EntityColor((byte)Math.Round(r * k), (byte)Math.Round(g * k), (byte)Math.Round(b * k));
        }

        /// <summary>Reaplica o brilho dado a todos os materiais "GeoMun_Cor_*" do desenho aberto,
        /// a partir da cor guardada no nome de cada um. Devolve quantos materiais foram alterados.</summary>
        public static int Aplicar(double v)
        {
            int n = 0;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            using (doc.LockDocument())
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForRead))
                    {
                        if (!e.Key.StartsWith("GeoMun_Cor_", StringComparison.Ordinal)) continue;
                        try
                        {
                            int hex;
                            // The material name carries the photo colour as hex after the prefix;
                            // names that do not parse are skipped.
                            if (!int.TryParse(e.Key.Substring("GeoMun_Cor_".Length), NumberStyles.HexNumber, null, out hex)) continue;
                            var m = (Material)tr.GetObject(e.Value, OpenMode.ForWrite);
                            var cor = new EntityColor((byte)Math.Round(((hex >> 16) & 255) * v),
                                                      (byte)Math.Round(((hex >> 8) & 255) * v),
                                                      (byte)Math.Round((hex & 255) * v));
                            // The colour is rebuilt from the name rather than from the current
                            // diffuse, so applying again never darkens repeatedly.
                            m.Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1.0, cor), new MaterialMap());
                            // Full self illumination makes the mesh show its colour regardless of
                            // scene lighting.
                            m.SelfIllumination = 1.0;
                            n++;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            try { doc.TransactionManager.QueueForGraphicsFlush(); doc.Editor.UpdateScreen(); } catch { }
            return n;
        }
    }

    public class Comandos
    {
        /// <summary>[GMBRILHO] — clareia (maior) ou escurece (menor) as malhas coloridas do desenho
        /// aberto e grava o valor como padrão para os próximos modelos. Enter mantém o valor atual.</summary>
        [CommandMethod("GMBRILHO")]
        public void Brilho()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            var opt = new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions("\nBrilho da malha colorida (0.2 a 1; 1 = cor da foto pura, menor = mais escuro) <" + BrilhoMateriais.Padrao.ToString("0.00") + ">: ");
            opt.AllowNone = true; opt.AllowNegative = false;
            var r = ed.GetDouble(opt);
            var novo = BrilhoMateriais.Padrao;
            // Typed values are clamped to 0.2..1; Enter (None) keeps the current value, and cancel
            // exits without saving.
            if (r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK) novo = Math.Max(0.2, Math.Min(1.0, r.Value));
            else if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None) return;
            // The value is saved before applying, so it becomes the default even if no open
            // material matches.
            BrilhoMateriais.Gravar(novo);
            var n = BrilhoMateriais.Aplicar(novo);
            ed.WriteMessage("\nBrilho " + novo.ToString("0.00") + " aplicado a " + n + " materiais (valor guardado para os proximos modelos).");
        }
    }
}
