// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.DatabaseServices).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // Drawing files. Drawings are written as DXF text (layers, linetypes, blocks, entities, extended data),
    // whatever the extension; reading takes such files and DXF from other programs. Binary DWG cannot be read.
    public sealed partial class Database
    {
        private static readonly CultureInfo Ic = CultureInfo.InvariantCulture;

        /// <summary>
        /// The version argument is ignored and the header always carries the same fixed $ACADVER
        /// value, whereas AutoCAD's SaveAs writes the format that version names.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            if (string.IsNullOrEmpty(fileName)) throw CadErro.Status("eInvalidInput", "No file name.");
            string? pasta = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(pasta) && !Directory.Exists(pasta))
                throw CadErro.Status("eFileAccessErr", "Folder not found: '" + pasta + "'.");
            using (var w = new StreamWriter(fileName, false, new UTF8Encoding(false)))
                new EscritorDxf(this, w).Escrever();
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// allowCPConversion and password are ignored here; AutoCAD uses the password to open a
        /// protected drawing.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare fileSharing, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw CadErro.Status("eFileNotFound", "File not found: '" + fileName + "'.");
            byte[] inicio = new byte[6];
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, fileSharing | FileShare.Read))
                fs.Read(inicio, 0, inicio.Length);
            if (inicio[0] == (byte)'A' && inicio[1] == (byte)'C' && inicio[2] == (byte)'1')
                throw CadErro.Status("eBadDwgHeader", "Binary DWG files are not read here: '" + fileName + "'.");
            new LeitorDxf(this).Ler(fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// logFilename is ignored and no log file is written, unlike AutoCAD, where DxfIn writes
        /// its messages to that log.
        /// </summary>
        public void DxfIn(string fileName, string logFilename)
        {
            if (!File.Exists(fileName)) throw CadErro.Status("eFileNotFound", "File not found: '" + fileName + "'.");
            new LeitorDxf(this).Ler(fileName);
        }

        // Copies objects of this drawing into the owner `id` (a block of this or another drawing), bringing
        // the layers, linetypes, blocks, materials, image definitions and applications they use.
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            // deferTranslation is ignored and ids are mapped at once; in AutoCAD, true leaves the
            // translation of ids to a later step.
            if (identifiers == null) throw new ArgumentNullException(nameof(identifiers));
            if (mapping == null) throw new ArgumentNullException(nameof(mapping));
            if (!(id.Resolve() is BlockTableRecord destino))
                throw CadErro.Status("eInvalidOwnerObject", "The owner must be a block of a drawing.");
            var copiador = new Copiador(this, destino.Database, mapping, cloning);
            foreach (ObjectId origem in identifiers)
            {
                if (origem.Database != this)
                    throw CadErro.Status("eWrongDatabase", "Object " + origem.Handle + " is not in the source drawing.");
                // Only entities are copied; ids of non-entity objects, such as layer records or
                // dictionaries, are skipped, whereas AutoCAD's WblockCloneObjects clones any
                // database object.
                if (origem.Resolve() is Entity e && !e.IsErased) copiador.CopiarEntidade(e, destino);
            }
        }

        private sealed class Copiador
        {
            private readonly Database _de, _para;
            private readonly IdMapping _mapa;
            private readonly DuplicateRecordCloning _modo;

            internal Copiador(Database de, Database para, IdMapping mapa, DuplicateRecordCloning modo)
            {
                _de = de; _para = para; _mapa = mapa; _modo = modo;
            }

            internal ObjectId CopiarEntidade(Entity e, BlockTableRecord destino)
            {
                var copia = (Entity)e.CloneForCopy();
                copia.AposCopiar();
                if (_de != _para)
                {
                    copia.DefinirCamadaSemVerificar(GarantirCamada(e.Layer));
                    string lt = e.Linetype;
                    if (!string.Equals(lt, "ByLayer", StringComparison.OrdinalIgnoreCase) && !string.Equals(lt, "ByBlock", StringComparison.OrdinalIgnoreCase))
                        GarantirLinetype(lt);
                    ObjectId mat = GarantirMaterial(e.Material);
                    copia.DefinirMaterialSemVerificar(e.Material, mat);
                    foreach (string app in e.XDataApplications()) GarantirRegApp(app);
                    if (copia is BlockReference br) br.TrocarBloco(GarantirBloco(br.BlockTableRecord));
                    if (copia is RasterImage ri && !ri.ImageDefId.IsNull) ri.ImageDefId = GarantirImagem(ri.ImageDefId);
                }
                ObjectId novo = destino.AppendEntity(copia);
                // Only entities, blocks and image definitions get pairs in mapping; the layers,
                // linetypes, materials and applications added along the way get none, whereas
                // AutoCAD's IdMapping holds a pair for every object it clones.
                _mapa.Pares[e.ObjectId] = novo;
                return novo;
            }

            private T Tabela<T>(ObjectId id) where T : DBObject
            {
                var t = Resolver<T>(id);
                _para.TransactionManager.TopTransaction?.BeforeChange(t);
                return t;
            }

            private string GarantirCamada(string nome)
            {
                var lt = Tabela<LayerTable>(_para.LayerTableId);
                var src = _de.LayerTableId.Resolve() is LayerTable ls && ls.Has(nome) ? ls[nome].Resolve() as LayerTableRecord : null;
                if (lt.Has(nome))
                {
                    // A layer already in the target changes only under Replace, and then only its
                    // color and its on, frozen, locked and plot flags; AutoCAD's Replace replaces
                    // the whole record.
                    if (_modo == DuplicateRecordCloning.Replace && src != null && lt[nome].Resolve() is LayerTableRecord r)
                    {
                        _para.TransactionManager.TopTransaction?.BeforeChange(r);
                        r.Color = src.Color; r.IsOff = src.IsOff; r.IsFrozen = src.IsFrozen; r.IsLocked = src.IsLocked; r.IsPlottable = src.IsPlottable;
                    }
                    return nome;
                }
                var novo = new LayerTableRecord { Name = nome };
                if (src != null) { novo.Color = src.Color; novo.IsOff = src.IsOff; novo.IsFrozen = src.IsFrozen; novo.IsLocked = src.IsLocked; novo.IsPlottable = src.IsPlottable; }
                lt.Add(novo);
                return nome;
            }

            private void GarantirLinetype(string nome)
            {
                var t = Tabela<LinetypeTable>(_para.LinetypeTableId);
                // An existing linetype is kept under every DuplicateRecordCloning mode, unlike
                // AutoCAD, where Replace overwrites it.
                if (t.Has(nome)) return;
                var src = _de.LinetypeTableId.Resolve() is LinetypeTable ts && ts.Has(nome) ? ts[nome].Resolve() as LinetypeTableRecord : null;
                var novo = src != null ? (LinetypeTableRecord)src.CloneForCopy() : new LinetypeTableRecord { Name = nome };
                t.Add(novo);
            }

            private void GarantirRegApp(string nome)
            {
                var t = Tabela<RegAppTable>(_para.RegAppTableId);
                if (!t.Has(nome)) t.Add(new RegAppTableRecord { Name = nome });
            }

            private ObjectId GarantirMaterial(string nome)
            {
                var dst = Resolver<DBDictionary>(_para.MaterialDictionaryId);
                var srcDic = Resolver<DBDictionary>(_de.MaterialDictionaryId);
                if (dst.Contains(nome) && (_modo == DuplicateRecordCloning.Ignore || !srcDic.Contains(nome))) return dst.GetAt(nome);
                if (!srcDic.Contains(nome)) return ObjectId.Null;
                var copia = srcDic.GetAt(nome).Resolve()!.CloneForCopy();
                _para.TransactionManager.TopTransaction?.BeforeChange(dst);
                return dst.SetAt(nome, copia);
            }

            private ObjectId GarantirBloco(ObjectId srcId)
            {
                if (_mapa.Pares.TryGetValue(srcId, out ObjectId feito)) return feito;
                var src = Resolver<BlockTableRecord>(srcId);
                var bt = Tabela<BlockTable>(_para.BlockTableId);
                BlockTableRecord alvo;
                if (bt.Has(src.Name))
                {
                    alvo = Resolver<BlockTableRecord>(bt[src.Name]);
                    _mapa.Pares[srcId] = alvo.ObjectId;
                    // Every mode other than Ignore, MangleName included, erases the existing
                    // block's entities and refills it; AutoCAD's MangleName instead clones the
                    // block under a new, mangled name.
                    if (_modo == DuplicateRecordCloning.Ignore) return alvo.ObjectId;
                    _para.TransactionManager.TopTransaction?.BeforeChange(alvo);
                    foreach (ObjectId velho in alvo) if (velho.Resolve() is DBObject o) { _para.TransactionManager.TopTransaction?.BeforeChange(o); o.Erase(); }
                }
                else
                {
                    alvo = new BlockTableRecord { Name = src.Name };
                    bt.Add(alvo);
                    _mapa.Pares[srcId] = alvo.ObjectId;
                }
                foreach (ObjectId eid in src)
                    if (eid.Resolve() is Entity e) CopiarEntidade(e, alvo);
                return alvo.ObjectId;
            }

            private ObjectId GarantirImagem(ObjectId defId)
            {
                if (_mapa.Pares.TryGetValue(defId, out ObjectId feito)) return feito;
                if (!(defId.Resolve() is RasterImageDef def)) return ObjectId.Null;
                ObjectId dicId = RasterImageDef.CreateImageDictionary(_para);
                var dic = Resolver<DBDictionary>(dicId);
                string chave = Path.GetFileNameWithoutExtension(def.SourceFileName);
                if (string.IsNullOrEmpty(chave)) chave = "imagem";
                string k = chave;
                for (int i = 1; dic.Contains(k); i++) k = chave + "_" + i;
                _para.TransactionManager.TopTransaction?.BeforeChange(dic);
                ObjectId novo = dic.SetAt(k, def.CloneForCopy());
                _mapa.Pares[defId] = novo;
                return novo;
            }
        }

        // ---- DXF writing ----

        private sealed class EscritorDxf
        {
            private readonly Database _db;
            private readonly TextWriter _w;

            internal EscritorDxf(Database db, TextWriter w)
            {
                _db = db; _w = w;
            }

            private void G(int codigo, string valor) { _w.Write(codigo.ToString(Ic)); _w.Write('\n'); _w.Write(valor); _w.Write('\n'); }
            private void G(int codigo, double valor) => G(codigo, valor.ToString("R", Ic));
            private void G(int codigo, int valor) => G(codigo, valor.ToString(Ic));
            private void P(int codigo, Point3d p) { G(codigo, p.X); G(codigo + 10, p.Y); G(codigo + 20, p.Z); }
            private void V(int codigo, Vector3d v) { G(codigo, v.X); G(codigo + 10, v.Y); G(codigo + 20, v.Z); }
            private static double Graus(double rad) => rad * 180.0 / Math.PI;

            internal void Escrever()
            {
                // Only the HEADER, TABLES, BLOCKS and ENTITIES sections are written, with no
                // handles and no OBJECTS section, so dictionaries, materials, image definitions
                // and draw order are not saved, as they are by AutoCAD.
                G(0, "SECTION"); G(2, "HEADER");
                G(9, "$ACADVER"); G(1, "AC1015");
                G(9, "$INSUNITS"); G(70, (int)_db.Insunits);
                if (_db.Clayer.Resolve() is LayerTableRecord cl) { G(9, "$CLAYER"); G(8, cl.Name); }
                G(0, "ENDSEC");

                G(0, "SECTION"); G(2, "TABLES");
                G(0, "TABLE"); G(2, "LTYPE");
                foreach (ObjectId id in Resolver<LinetypeTable>(_db.LinetypeTableId))
                {
                    var r = Resolver<LinetypeTableRecord>(id);
                    G(0, "LTYPE"); G(2, r.Name); G(70, 0); G(3, r.AsciiDescription); G(72, 65); G(73, r.NumDashes); G(40, r.PatternLength);
                    foreach (double d in r.Tracos) G(49, d);
                }
                G(0, "ENDTAB");
                G(0, "TABLE"); G(2, "LAYER");
                foreach (ObjectId id in Resolver<LayerTable>(_db.LayerTableId))
                {
                    var r = Resolver<LayerTableRecord>(id);
                    G(0, "LAYER"); G(2, r.Name);
                    G(70, (r.IsFrozen ? 1 : 0) | (r.IsLocked ? 4 : 0));
                    int aci = r.Color.ColorMethod == ColorMethod.ByAci ? r.Color.ColorIndex : 7;
                    G(62, r.IsOff ? -aci : aci);
                    if (r.Color.ColorMethod == ColorMethod.ByColor) G(420, Rgb(r.Color));
                    // Every layer is written with the Continuous linetype, whatever its own;
                    // AutoCAD keeps each layer's linetype in the file.
                    G(6, "Continuous");
                    G(290, r.IsPlottable ? 1 : 0);
                }
                G(0, "ENDTAB");
                G(0, "TABLE"); G(2, "APPID");
                foreach (ObjectId id in Resolver<RegAppTable>(_db.RegAppTableId))
                {
                    G(0, "APPID"); G(2, Resolver<RegAppTableRecord>(id).Name); G(70, 0);
                }
                G(0, "ENDTAB");
                G(0, "ENDSEC");

                G(0, "SECTION"); G(2, "BLOCKS");
                foreach (ObjectId id in Resolver<BlockTable>(_db.BlockTableId))
                {
                    var b = Resolver<BlockTableRecord>(id);
                    if (id == _db.ModelSpaceId) continue;
                    G(0, "BLOCK"); G(8, "0"); G(2, b.Name); G(70, 0); P(10, Point3d.Origin); G(3, b.Name);
                    // Paper space gets an empty block here, so its entities are not saved, whereas
                    // AutoCAD saves layout contents.
                    if (id != _db.PaperSpaceId)
                        foreach (ObjectId eid in b) if (eid.Resolve() is Entity e) Entidade(e);
                    G(0, "ENDBLK"); G(8, "0");
                }
                G(0, "ENDSEC");

                G(0, "SECTION"); G(2, "ENTITIES");
                foreach (ObjectId eid in Resolver<BlockTableRecord>(_db.ModelSpaceId))
                    if (eid.Resolve() is Entity e) Entidade(e);
                G(0, "ENDSEC");
                G(0, "EOF");
            }

            private static int Rgb(Color c)
            {
                System.Drawing.Color v = c.ColorValue;
                return (v.R << 16) | (v.G << 8) | v.B;
            }

            private void Comum(Entity e)
            {
                G(8, e.Layer);
                if (e.Color.ColorMethod == ColorMethod.ByBlock) G(62, 0);
                else if (e.Color.ColorMethod == ColorMethod.ByAci) G(62, e.Color.ColorIndex);
                else if (e.Color.ColorMethod == ColorMethod.ByColor) { G(62, e.ColorIndex); G(420, Rgb(e.Color)); }
                if (!string.Equals(e.Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase)) G(6, e.Linetype);
                if (e.LinetypeScale != 1.0) G(48, e.LinetypeScale);
                if (e.LineWeight != LineWeight.ByLayer) G(370, (int)e.LineWeight);
                if (!e.Visible) G(60, 1);
                if (e.Transparency.Alpha != 255) G(440, 0x02000000 | e.Transparency.Alpha);
            }

            private void XData(Entity e)
            {
                foreach (string app in e.XDataApplications())
                    foreach (TypedValue tv in e.GetXDataForApplication(app))
                    {
                        if (tv.Value is Point3d p) P(tv.TypeCode, p);
                        else if (tv.Value is double d) G(tv.TypeCode, d);
                        else G(tv.TypeCode, Convert.ToString(tv.Value, Ic) ?? "");
                    }
            }

            private void Entidade(Entity e)
            {
                switch (e)
                {
                    case Line l:
                        G(0, "LINE"); Comum(l); P(10, l.StartPoint); P(11, l.EndPoint); break;
                    case DBPoint pt:
                        G(0, "POINT"); Comum(pt); P(10, pt.Position); break;
                    case Circle c:
                        G(0, "CIRCLE"); Comum(c); P(10, Geo.WorldToOcs(c.Normal, c.Center)); G(40, c.Radius); V(210, c.Normal); break;
                    case Arc a:
                        G(0, "ARC"); Comum(a); P(10, Geo.WorldToOcs(a.Normal, a.Center)); G(40, a.Radius); V(210, a.Normal);
                        G(50, Graus(a.StartAngle)); G(51, Graus(a.EndAngle)); break;
                    case Polyline pl:
                        G(0, "LWPOLYLINE"); Comum(pl); G(90, pl.NumberOfVertices); G(70, pl.Closed ? 1 : 0); G(38, pl.Elevation);
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                        {
                            Point2d v = pl.GetPoint2dAt(i);
                            G(10, v.X); G(20, v.Y);
                            pl.Larguras(i, out double li, out double lf);
                            if (li != 0 || lf != 0) { G(40, li); G(41, lf); }
                            if (pl.GetBulgeAt(i) != 0) G(42, pl.GetBulgeAt(i));
                        }
                        V(210, pl.Normal); break;
                    case Polyline3d p3:
                        G(0, "POLYLINE"); Comum(p3); G(66, 1); P(10, Point3d.Origin); G(70, 8 | (p3.Closed ? 1 : 0));
                        XData(p3);
                        foreach (Point3d v in p3.Vertices) { G(0, "VERTEX"); G(8, p3.Layer); P(10, v); G(70, 32); }
                        G(0, "SEQEND"); G(8, p3.Layer);
                        return;
                    case PolyFaceMesh pf:
                        var vs = new List<Point3d>(); var fs = new List<short[]>();
                        pf.Partes(vs, fs);
                        G(0, "POLYLINE"); Comum(pf); G(66, 1); P(10, Point3d.Origin); G(70, 64); G(71, vs.Count); G(72, fs.Count);
                        XData(pf);
                        foreach (Point3d v in vs) { G(0, "VERTEX"); G(8, pf.Layer); P(10, v); G(70, 192); }
                        foreach (short[] f in fs)
                        {
                            G(0, "VERTEX"); G(8, pf.Layer); P(10, Point3d.Origin); G(70, 128);
                            for (int k = 0; k < 4; k++) if (f[k] != 0) G(71 + k, f[k]);
                        }
                        G(0, "SEQEND"); G(8, pf.Layer);
                        return;
                    case DBText t:
                        G(0, "TEXT"); Comum(t); P(10, t.Position); G(40, t.Height); G(1, t.TextString ?? ""); G(50, Graus(t.Rotation));
                        G(72, (int)t.HorizontalMode); P(11, t.AlignmentPoint); G(73, (int)t.VerticalMode); break;
                    case MText mt:
                        G(0, "MTEXT"); Comum(mt); P(10, mt.Location); G(40, mt.Altura); G(1, mt.Text); break;
                    case BlockReference br:
                        string nome = (br.BlockTableRecord.Resolve() as BlockTableRecord)?.Name ?? "";
                        G(0, "INSERT"); Comum(br); G(2, nome); P(10, br.Position);
                        G(41, br.ScaleFactors.X); G(42, br.ScaleFactors.Y); G(43, br.ScaleFactors.Z); G(50, Graus(br.Rotation)); break;
                    case Face f3:
                        G(0, "3DFACE"); Comum(f3);
                        for (short k = 0; k < 4; k++) P(10 + k, f3.GetVertexAt(k));
                        G(70, f3.ArestasInvisiveis); break;
                    case Solid s:
                        G(0, "SOLID"); Comum(s);
                        int n = 0; foreach (Point3d p in s.ExtentPoints()) P(10 + n++, p);
                        break;
                    case SubDMesh m:
                        G(0, "MESH"); Comum(m); G(71, 2); G(72, 0); G(91, m.SmoothLevel);
                        G(92, m.NumberOfVertices);
                        foreach (Point3d v in m.VerticesInternos) P(10, v);
                        Int32Collection faces = m.FaceArray;
                        G(93, faces.Count);
                        foreach (int i in faces) G(90, i);
                        G(94, 0); G(95, 0);
                        break;
                    default:
                        return; // kinds with no DXF form here (images, solids, regions) are left out
                }
                XData(e);
            }
        }

        // ---- DXF reading ----

        private sealed class LeitorDxf
        {
            private readonly Database _db;
            private List<KeyValuePair<int, string>> _pares = new List<KeyValuePair<int, string>>();
            private int _i;

            internal LeitorDxf(Database db)
            {
                _db = db;
            }

            internal void Ler(string arquivo)
            {
                // Only text DXF is parsed: a binary DXF stops with eDwgNeedsRecovery at its first
                // group code, while AutoCAD's DxfIn reads binary DXF as well.
                using (var r = new StreamReader(arquivo, Encoding.UTF8, true))
                {
                    string? c, v;
                    int linha = 0;
                    while ((c = r.ReadLine()) != null)
                    {
                        linha++;
                        if (c.Trim().Length == 0 && r.Peek() < 0) break;
                        v = r.ReadLine();
                        if (v == null) break;
                        if (!int.TryParse(c.Trim(), NumberStyles.Integer, Ic, out int codigo))
                            throw CadErro.Status("eDwgNeedsRecovery", "Bad DXF group code at line " + linha + ": '" + c + "'.");
                        linha++;
                        _pares.Add(new KeyValuePair<int, string>(codigo, v));
                    }
                }
                var blocos = new List<KeyValuePair<string, List<List<KeyValuePair<int, string>>>>>();
                var modelo = new List<List<KeyValuePair<int, string>>>();
                _i = 0;
                while (_i < _pares.Count)
                {
                    if (_pares[_i].Key == 0 && _pares[_i].Value == "SECTION" && _i + 1 < _pares.Count)
                    {
                        string secao = _pares[_i + 1].Value.Trim();
                        _i += 2;
                        switch (secao)
                        {
                            case "HEADER": Cabecalho(); break;
                            case "TABLES": Tabelas(); break;
                            case "BLOCKS": Blocos(blocos); break;
                            case "ENTITIES": modelo.AddRange(Entidades()); break;
                            default: PularSecao(); break;
                        }
                    }
                    else _i++;
                }
                var bt = Resolver<BlockTable>(_db.BlockTableId);
                TopoAntes(bt);
                foreach (var b in blocos)
                    if (!bt.Has(b.Key)) bt.Add(new BlockTableRecord { Name = b.Key });
                foreach (var b in blocos)
                {
                    var btr = Resolver<BlockTableRecord>(bt[b.Key]);
                    if (btr.ObjectId == _db.PaperSpaceId) continue;
                    TopoAntes(btr);
                    foreach (var e in b.Value) Criar(e, btr);
                }
                var ms = Resolver<BlockTableRecord>(_db.ModelSpaceId);
                TopoAntes(ms);
                foreach (var e in modelo) Criar(e, ms);
            }

            private void TopoAntes(DBObject o) => _db.TransactionManager.TopTransaction?.BeforeChange(o);

            private void PularSecao()
            {
                while (_i < _pares.Count && !(_pares[_i].Key == 0 && _pares[_i].Value.Trim() == "ENDSEC")) _i++;
                _i++;
            }

            /// <summary>
            /// Only $INSUNITS is taken from the header; every other variable is skipped, including
            /// the $CLAYER this stub writes, while AutoCAD reads the header in full.
            /// </summary>
            private void Cabecalho()
            {
                while (_i < _pares.Count && !(_pares[_i].Key == 0 && _pares[_i].Value.Trim() == "ENDSEC"))
                {
                    if (_pares[_i].Key == 9 && _pares[_i].Value.Trim() == "$INSUNITS" && _i + 1 < _pares.Count)
                        _db.Insunits = (UnitsValue)int.Parse(_pares[_i + 1].Value.Trim(), Ic);
                    _i++;
                }
                _i++;
            }

            // Groups of one object: from its 0 code up to the next 0 code.
            private List<KeyValuePair<int, string>> Objeto()
            {
                var g = new List<KeyValuePair<int, string>> { _pares[_i] };
                _i++;
                while (_i < _pares.Count && _pares[_i].Key != 0) g.Add(_pares[_i++]);
                return g;
            }

            private void Tabelas()
            {
                var lt = Resolver<LayerTable>(_db.LayerTableId);
                var ltt = Resolver<LinetypeTable>(_db.LinetypeTableId);
                var rat = Resolver<RegAppTable>(_db.RegAppTableId);
                TopoAntes(lt); TopoAntes(ltt); TopoAntes(rat);
                while (_i < _pares.Count && !(_pares[_i].Key == 0 && _pares[_i].Value.Trim() == "ENDSEC"))
                {
                    if (_pares[_i].Key != 0) { _i++; continue; }
                    string tipo = _pares[_i].Value.Trim();
                    var g = Objeto();
                    string nome = Valor(g, 2) ?? "";
                    if (nome.Length == 0) continue;
                    if (tipo == "LAYER")
                    {
                        LayerTableRecord r;
                        if (lt.Has(nome)) { r = Resolver<LayerTableRecord>(lt[nome]); TopoAntes(r); }
                        else { r = new LayerTableRecord { Name = nome }; lt.Add(r); }
                        // The layer's linetype group is not read, so each layer keeps the linetype
                        // it already had or got by default, unlike AutoCAD, which restores it from
                        // the file.
                        int aci = Inteiro(g, 62, 7);
                        r.IsOff = aci < 0;
                        int flags = Inteiro(g, 70, 0);
                        r.IsFrozen = (flags & 1) != 0;
                        r.IsLocked = (flags & 4) != 0;
                        r.IsPlottable = Inteiro(g, 290, 1) != 0;
                        string? tc = Valor(g, 420);
                        r.Color = tc != null ? CorRgb(int.Parse(tc.Trim(), Ic)) : Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Max(1, Math.Min(255, Math.Abs(aci))));
                    }
                    else if (tipo == "LTYPE" && !ltt.Has(nome))
                    {
                        var r = new LinetypeTableRecord { Name = nome, AsciiDescription = Valor(g, 3) ?? "", PatternLength = Real(g, 40, 0) };
                        var tracos = new List<double>();
                        foreach (var p in g) if (p.Key == 49) tracos.Add(double.Parse(p.Value.Trim(), Ic));
                        r.NumDashes = tracos.Count;
                        for (int k = 0; k < tracos.Count; k++) r.SetDashLengthAt(k, tracos[k]);
                        ltt.Add(r);
                    }
                    else if (tipo == "APPID" && !rat.Has(nome))
                        rat.Add(new RegAppTableRecord { Name = nome });
                }
                _i++;
            }

            private void Blocos(List<KeyValuePair<string, List<List<KeyValuePair<int, string>>>>> blocos)
            {
                while (_i < _pares.Count && !(_pares[_i].Key == 0 && _pares[_i].Value.Trim() == "ENDSEC"))
                {
                    if (_pares[_i].Key == 0 && _pares[_i].Value.Trim() == "BLOCK")
                    {
                        var g = Objeto();
                        string nome = Valor(g, 2) ?? "";
                        var ents = Entidades("ENDBLK");
                        if (string.Equals(nome, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
                            nome = BlockTableRecord.ModelSpace;
                        if (nome.Length > 0) blocos.Add(new KeyValuePair<string, List<List<KeyValuePair<int, string>>>>(nome, ents));
                    }
                    else _i++;
                }
                _i++;
            }

            // Entity group lists up to ENDSEC (or the given end marker); a POLYLINE carries its VERTEX groups.
            private List<List<KeyValuePair<int, string>>> Entidades(string fim = "ENDSEC")
            {
                var lista = new List<List<KeyValuePair<int, string>>>();
                while (_i < _pares.Count)
                {
                    if (_pares[_i].Key != 0) { _i++; continue; }
                    string tipo = _pares[_i].Value.Trim();
                    if (tipo == fim || tipo == "ENDSEC") { if (tipo == fim) Objeto(); break; }
                    var g = Objeto();
                    if (tipo == "POLYLINE")
                        while (_i < _pares.Count && _pares[_i].Key == 0 && _pares[_i].Value.Trim() != "SEQEND"
                               && _pares[_i].Value.Trim() == "VERTEX")
                        {
                            var vtx = Objeto();
                            g.Add(new KeyValuePair<int, string>(-100, "VERTEX"));
                            g.AddRange(vtx.GetRange(1, vtx.Count - 1));
                        }
                    if (tipo == "POLYLINE" && _i < _pares.Count && _pares[_i].Value.Trim() == "SEQEND") Objeto();
                    lista.Add(g);
                }
                return lista;
            }

            private static string? Valor(List<KeyValuePair<int, string>> g, int codigo)
            {
                foreach (var p in g) { if (p.Key == -100) break; if (p.Key == codigo) return p.Value; }
                return null;
            }

            private static double Real(List<KeyValuePair<int, string>> g, int codigo, double padrao)
            {
                string? v = Valor(g, codigo);
                return v == null ? padrao : double.Parse(v.Trim(), Ic);
            }

            private static int Inteiro(List<KeyValuePair<int, string>> g, int codigo, int padrao)
            {
                string? v = Valor(g, codigo);
                return v == null ? padrao : (int)double.Parse(v.Trim(), Ic);
            }

            private static Point3d Ponto(List<KeyValuePair<int, string>> g, int codigo) =>
                new Point3d(Real(g, codigo, 0), Real(g, codigo + 10, 0), Real(g, codigo + 20, 0));

            private static double Rad(double graus) => graus * Math.PI / 180.0;

            private static Color CorRgb(int rgb) => Color.FromRgb((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255));

            private void Criar(List<KeyValuePair<int, string>> g, BlockTableRecord btr)
            {
                string tipo = g[0].Value.Trim();
                Vector3d normal = g.Exists(p => p.Key == 210) ? new Vector3d(Real(g, 210, 0), Real(g, 220, 0), Real(g, 230, 1)) : Vector3d.ZAxis;
                Entity? e;
                switch (tipo)
                {
                    case "LINE": e = new Line(Ponto(g, 10), Ponto(g, 11)); break;
                    case "POINT": e = new DBPoint(Ponto(g, 10)); break;
                    case "CIRCLE": e = new Circle(Geo.OcsToWorld(normal, Ponto(g, 10)), normal, Real(g, 40, 1)); break;
                    case "ARC":
                        e = new Arc(Geo.OcsToWorld(normal, Ponto(g, 10)), normal, Real(g, 40, 1), Rad(Real(g, 50, 0)), Rad(Real(g, 51, 360)));
                        break;
                    case "LWPOLYLINE": e = LwPolyline(g, normal); break;
                    case "POLYLINE": e = Polyline(g, normal); break;
                    case "TEXT":
                        var t = new DBText
                        {
                            Position = Ponto(g, 10), Height = Real(g, 40, 1), TextString = Valor(g, 1) ?? "",
                            Rotation = Rad(Real(g, 50, 0)),
                            HorizontalMode = (TextHorizontalMode)Inteiro(g, 72, 0), VerticalMode = (TextVerticalMode)Inteiro(g, 73, 0),
                        };
                        if (g.Exists(p => p.Key == 11)) t.AlignmentPoint = Ponto(g, 11);
                        e = t;
                        break;
                    case "MTEXT":
                        var sb = new StringBuilder();
                        foreach (var p in g) if (p.Key == 3) sb.Append(p.Value);
                        sb.Append(Valor(g, 1) ?? "");
                        e = new MText(Ponto(g, 10), sb.ToString(), Real(g, 40, 1));
                        break;
                    case "INSERT":
                        string nome = Valor(g, 2) ?? "";
                        var bt = Resolver<BlockTable>(_db.BlockTableId);
                        if (!bt.Has(nome)) return;
                        e = new BlockReference(Ponto(g, 10), bt[nome])
                        {
                            ScaleFactors = new Scale3d(Real(g, 41, 1), Real(g, 42, 1), Real(g, 43, 1)),
                            Rotation = Rad(Real(g, 50, 0)),
                        };
                        break;
                    case "3DFACE":
                        int inv = Inteiro(g, 70, 0);
                        Point3d f2 = Ponto(g, 12);
                        e = new Face(Ponto(g, 10), Ponto(g, 11), f2, g.Exists(p => p.Key == 13) ? Ponto(g, 13) : f2,
                            (inv & 1) == 0, (inv & 2) == 0, (inv & 4) == 0, (inv & 8) == 0);
                        break;
                    case "SOLID":
                        Point3d s2 = Ponto(g, 12);
                        e = new Solid(Ponto(g, 10), Ponto(g, 11), s2, g.Exists(p => p.Key == 13) ? Ponto(g, 13) : s2);
                        break;
                    case "MESH": e = Mesh(g); break;
                    default: return; // other kinds (hatches, dimensions, images…) are not brought in
                }
                if (e == null) return;
                Propriedades(e, g);
                btr.AppendEntity(e);
                Extendidos(e, g);
            }

            private void Propriedades(Entity e, List<KeyValuePair<int, string>> g)
            {
                string camada = Valor(g, 8) ?? "0";
                var lt = Resolver<LayerTable>(_db.LayerTableId);
                if (!lt.Has(camada)) { TopoAntes(lt); lt.Add(new LayerTableRecord { Name = camada }); }
                e.DefinirCamadaSemVerificar(camada);
                string? tc = Valor(g, 420);
                int aci = Inteiro(g, 62, 256);
                if (tc != null) e.Color = CorRgb(int.Parse(tc.Trim(), Ic));
                else if (aci == 0) e.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                else if (aci > 0 && aci < 256) e.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)aci);
                string? tl = Valor(g, 6);
                if (tl != null && Resolver<LinetypeTable>(_db.LinetypeTableId).Has(tl)) e.DefinirLinetypeSemVerificar(tl);
                if (g.Exists(p => p.Key == 48)) e.LinetypeScale = Real(g, 48, 1);
                if (g.Exists(p => p.Key == 370)) e.LineWeight = (LineWeight)Inteiro(g, 370, -1);
                if (Inteiro(g, 60, 0) == 1) e.Visible = false;
                if (g.Exists(p => p.Key == 440)) e.Transparency = new Transparency((byte)(Inteiro(g, 440, 255) & 255));
            }

            private void Extendidos(Entity e, List<KeyValuePair<int, string>> g)
            {
                int i = g.FindIndex(p => p.Key == 1001);
                if (i < 0) return;
                var rat = Resolver<RegAppTable>(_db.RegAppTableId);
                var rb = new ResultBuffer();
                for (; i < g.Count && g[i].Key >= 1000; i++)
                {
                    int c = g[i].Key;
                    string v = g[i].Value;
                    if (c == 1001)
                    {
                        if (!rat.Has(v)) { TopoAntes(rat); rat.Add(new RegAppTableRecord { Name = v }); }
                        rb.Add(new TypedValue(c, v));
                    }
                    else if (c >= 1010 && c <= 1013)
                    {
                        double x = double.Parse(v.Trim(), Ic), y = 0, z = 0;
                        if (i + 1 < g.Count && g[i + 1].Key == c + 10) y = double.Parse(g[++i].Value.Trim(), Ic);
                        if (i + 1 < g.Count && g[i + 1].Key == c + 20) z = double.Parse(g[++i].Value.Trim(), Ic);
                        rb.Add(new TypedValue(c, new Point3d(x, y, z)));
                    }
                    else if (c >= 1040 && c <= 1042) rb.Add(new TypedValue(c, double.Parse(v.Trim(), Ic)));
                    else if (c == 1070) rb.Add(new TypedValue(c, short.Parse(v.Trim(), Ic)));
                    else if (c == 1071) rb.Add(new TypedValue(c, int.Parse(v.Trim(), Ic)));
                    else rb.Add(new TypedValue(c, v));
                }
                e.XData = rb;
            }

            private static Polyline LwPolyline(List<KeyValuePair<int, string>> g, Vector3d normal)
            {
                var pl = new Polyline { Normal = normal, Elevation = Real(g, 38, 0), Closed = (Inteiro(g, 70, 0) & 1) != 0 };
                double larguraConst = Real(g, 43, 0);
                int n = -1;
                double x = 0;
                foreach (var p in g)
                {
                    switch (p.Key)
                    {
                        case 10: x = double.Parse(p.Value.Trim(), Ic); break;
                        case 20:
                            n++;
                            pl.AddVertexAt(n, new Point2d(x, double.Parse(p.Value.Trim(), Ic)), 0, larguraConst, larguraConst);
                            break;
                        case 40: if (n >= 0) pl.DefinirLargura(n, double.Parse(p.Value.Trim(), Ic), null); break;
                        case 41: if (n >= 0) pl.DefinirLargura(n, null, double.Parse(p.Value.Trim(), Ic)); break;
                        case 42: if (n >= 0) pl.DefinirBulge(n, double.Parse(p.Value.Trim(), Ic)); break;
                    }
                }
                return pl;
            }

            private static List<List<KeyValuePair<int, string>>> Vertices(List<KeyValuePair<int, string>> g)
            {
                var lista = new List<List<KeyValuePair<int, string>>>();
                List<KeyValuePair<int, string>>? atual = null;
                foreach (var p in g)
                {
                    if (p.Key == -100) { atual = new List<KeyValuePair<int, string>>(); lista.Add(atual); }
                    else atual?.Add(p);
                }
                return lista;
            }

            private static Entity? Polyline(List<KeyValuePair<int, string>> g, Vector3d normal)
            {
                int flags = Inteiro(g, 70, 0);
                var vs = Vertices(g);
                if ((flags & 64) != 0)
                {
                    var pf = new PolyFaceMesh();
                    foreach (var v in vs)
                    {
                        int vf = Inteiro(v, 70, 0);
                        if ((vf & 128) != 0 && (vf & 64) == 0)
                            pf.AddFace((short)Inteiro(v, 71, 0), (short)Inteiro(v, 72, 0), (short)Inteiro(v, 73, 0), (short)Inteiro(v, 74, 0));
                        else pf.AddVertex(Ponto(v, 10));
                    }
                    return pf;
                }
                if ((flags & 16) != 0) return null; // polygon meshes are not brought in
                if ((flags & 8) != 0)
                {
                    var pts = new Point3dCollection();
                    foreach (var v in vs) pts.Add(Ponto(v, 10));
                    return new Polyline3d(Poly3dType.SimplePoly, pts, (flags & 1) != 0);
                }
                var pl = new Polyline { Normal = normal, Elevation = Real(g, 30, 0), Closed = (flags & 1) != 0 };
                for (int i = 0; i < vs.Count; i++)
                {
                    Point3d p = Ponto(vs[i], 10);
                    pl.AddVertexAt(i, new Point2d(p.X, p.Y), Real(vs[i], 42, 0), Real(vs[i], 40, 0), Real(vs[i], 41, 0));
                }
                return pl;
            }

            private static SubDMesh? Mesh(List<KeyValuePair<int, string>> g)
            {
                var pts = new Point3dCollection();
                var faces = new Int32Collection();
                int nivel = Inteiro(g, 91, 0), restamV = 0, restamF = 0;
                double x = 0, y = 0;
                bool vertices = false, lista = false;
                foreach (var p in g)
                {
                    switch (p.Key)
                    {
                        case 92: restamV = int.Parse(p.Value.Trim(), Ic); vertices = true; break;
                        case 10: if (vertices) x = double.Parse(p.Value.Trim(), Ic); break;
                        case 20: if (vertices) y = double.Parse(p.Value.Trim(), Ic); break;
                        case 30:
                            if (vertices && restamV > 0) { pts.Add(new Point3d(x, y, double.Parse(p.Value.Trim(), Ic))); restamV--; }
                            break;
                        case 93: restamF = int.Parse(p.Value.Trim(), Ic); vertices = false; lista = true; break;
                        case 90: if (lista && restamF > 0) { faces.Add(int.Parse(p.Value.Trim(), Ic)); restamF--; } break;
                        case 94: lista = false; break;
                    }
                }
                if (pts.Count == 0 || faces.Count == 0) return null;
                var m = new SubDMesh();
                m.SetSubDMesh(pts, faces, nivel);
                return m;
            }
        }
    }
}
