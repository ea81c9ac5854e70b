/*
 * Builds SubDMesh entities straight from a DXF whose ENTITIES section holds only MESH records,
 * reading the file line by line instead of importing it. NovoDb first runs SoMesh as a cheap scan,
 * then Ler parses and appends the meshes inside one transaction. A database that receives at least
 * one mesh is recorded so that Preenchido can later tell it apart. Every other outcome, including
 * any exception, yields an empty database for the DxfIn path.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Carrega 3D a partir de um DXF SO DE MESH.
    ///
    /// Cada MESH vira um SubDMesh lendo o DXF por stream, peca a peca, sem Database.DxfIn e sem colecionar
    /// todos os IDs do arquivo de uma vez.
    /// </summary>
    public static class MalhaDireta
    {
        /// <summary>
        /// Weak keys let a recorded Database be collected without this table holding it alive; the
        /// stored object is only a marker.
        /// </summary>
        private static readonly ConditionalWeakTable<Database, object> _preenchidos =
            new ConditionalWeakTable<Database, object>();

        /// <summary>Database preenchido com malhas por NovoDb; qualquer outro tem que cair no caminho do
        /// DxfIn.</summary>
        public static bool Preenchido(Database db)
        {
            // The null check comes first because ConditionalWeakTable rejects a null key.
            return db != null && _preenchidos.TryGetValue(db, out _);
        }

        /// <summary>
        /// Database transiente cheio de Meshes lendo o DXF direto, sem DxfIn. Qualquer coisa que destoe do
        /// esperado - DXF que nao seja so MESH, ou sem nenhuma malha - devolve um Database vazio e o IMPORT
        /// cai no DxfIn exatamente como antes.
        /// </summary>
        public static Database NovoDb(string dxf)
        {
            Database db = null;
            try
            {
                if (SoMesh(dxf))
                {
                    // Built with default tables so that Ler can open model space.
                    db = new Database(true, true);
                    var cro = System.Diagnostics.Stopwatch.StartNew();
                    int n = Ler(dxf, db);
                    Diag.M($"MalhaDireta: {System.IO.Path.GetFileName(dxf)} -> {n} malhas em {cro.ElapsedMilliseconds} ms (sem DxfIn)");
                    // Only a database with at least one mesh is registered and returned; an empty
                    // one is disposed.
                    if (n > 0) { _preenchidos.Add(db, new object()); return db; }
                    db.Dispose(); // vazio - cai no DxfIn
                    db = null;
                }
            }
            catch (Exception ex)
            {
                Diag.M($"MalhaDireta: falhou em {System.IO.Path.GetFileName(dxf)}: {ex.Message} (usa o DxfIn)");
                try { db?.Dispose(); } catch { }
            }
            // Empty database with no default contents, returned whenever the direct read did not
            // produce meshes.
            return new Database(false, true);
        }

        /// <summary>O arquivo so tem SECTION/ENTITIES/MESH/ENDSEC/EOF (com pelo menos um MESH)</summary>
        private static bool SoMesh(string dxf)
        {
            bool emEnt = false; int meshes = 0;
            using (var s = new System.IO.StreamReader(dxf))
            {
                string cs, vl;
                // DXF is read as code/value line pairs. After "0 SECTION" the "2" code line is
                // skipped and the next line gives the section name.
                while ((cs = s.ReadLine()) != null && (vl = s.ReadLine()) != null)
                {
                    if (cs.Trim() != "0") continue;
                    if (vl == "SECTION") { s.ReadLine(); emEnt = s.ReadLine() == "ENTITIES"; }
                    else if (emEnt)
                    {
                        if (vl == "ENDSEC") break;
                        // Inside ENTITIES, any record other than MESH, such as a LINE after two
                        // MESH records, rejects the file at once.
                        if (vl == "MESH") meshes++; else return false;
                    }
                }
            }
            return meshes > 0;
        }

        private static int Ler(string dxf, Database db)
        {
            var ic = CultureInfo.InvariantCulture;
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                using (var s = new System.IO.StreamReader(dxf))
                {
                    bool emEnt = false, emMesh = false;
                    int aci = 256, rgb = -1;
                    Point3dCollection pts = null;
                    Int32Collection faces = null;
                    // M counts vertices still expected, m face-list integers still expected, ar
                    // edge integers to skip (two per edge) and em crease values to skip.
                    int M=0, m=0,ar=0,em=0;
                    double x=0,y=0;
                    // Finishes the open mesh on every 0 code and at end of file. It needs at least
                    // 3 vertices and 4 face integers, the smallest face being a count of 3 plus
                    // three indices.
                    Action fecha = () =>
                    {
                        if (!emMesh) return;
                        emMesh = false;
                        if (pts == null || faces == null || pts.Count < 3 || faces.Count < 4) return;
                        var sd = new SubDMesh();
                        sd.SetDatabaseDefaults(db);
                        sd.SetSubDMesh(pts, faces, 0);
                        // Group 420 packs 0xRRGGBB, so 16711680 gives R 255, G 0, B 0; otherwise
                        // the ACI from group 62 is used, defaulting to 256.
                        if (rgb >= 0)
                            sd.Color = Color.FromRgb((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255));
                        else if (aci >= 0 && aci <= 256)
                            sd.ColorIndex = aci;
                        ms.AppendEntity(sd);
                        tr.AddNewlyCreatedDBObject(sd, true);
                        n++;
                    };
                    string cs;
                    while ((cs = s.ReadLine()) != null)
                    {
                        string vl = s.ReadLine();
                        if (vl == null) break;
                        // A non-numeric group code throws, which NovoDb catches and turns into the
                        // DxfIn fallback.
                        int c; if (!int.TryParse(cs.Trim(), NumberStyles.Integer, ic, out c)) throw new System.IO.InvalidDataException("codigo invalido: " + cs);
                        if (c == 0)
                        {
                            fecha();
                            if (vl == "SECTION") { s.ReadLine(); emEnt = (s.ReadLine() == "ENTITIES"); continue; }
                            if (!emEnt) continue;
                            if (vl == "ENDSEC") break;
                            // Every per-mesh counter and colour is reset so values never leak from
                            // one MESH into the next.
                            if (vl == "MESH") { emMesh = true; aci = 256; rgb = -1; pts = new Point3dCollection(); faces = new Int32Collection(); M = m = ar = em = 0; }
                            continue;
                        }
                        if (!emMesh) continue;
                        switch (c)
                        {
                            case 62: aci = int.Parse(vl.Trim(), ic); break;
                            case 420: rgb = int.Parse(vl.Trim(), ic); break;
                            case 92: M = int.Parse(vl.Trim(), ic); break;
                            case 10: x = double.Parse(vl, ic); break;
                            case 20: y = double.Parse(vl, ic); break;
                            // A vertex is created only when its Z arrives, using the X and Y read
                            // just before; once M reaches zero, extra coordinates are ignored.
                            case 30: if (M > 0) { pts.Add(new Point3d(x, y, double.Parse(vl, ic))); M--; } break;
                            case 93: m = int.Parse(vl.Trim(), ic); break;
                            case 94: ar = 2 * int.Parse(vl.Trim(), ic); break;
                            case 95: em = int.Parse(vl.Trim(), ic); break;
                            case 90:
                                // Group 90 serves both lists. With 93=5 and 94=4, the first five
                                // values (for example 4,0,1,2,3) form the face list and the next
                                // eight edge values are skipped.
                                if (m > 0) { faces.Add(int.Parse(vl.Trim(), ic)); m--; }
                                else if (ar > 0) { ar--; }
                                break;
                            // Crease values are consumed but not applied to the mesh.
                            case 140: if (em > 0) em--; break;
                        }
                    }
                    // Closes a mesh left open when the file ends without a final 0 record.
                    fecha();
                }
                tr.Commit();
            }
            return n;
        }
    }
}
