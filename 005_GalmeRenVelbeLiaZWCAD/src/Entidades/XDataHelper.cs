/*
 * Stores project metadata in the drawing in two places: per-entity XData under the GEOMUN
 * application, holding five strings from a Feature, and a georeference transform in an Xrecord
 * under the GEOMUN_GEOREF key of the named objects dictionary. AplicarXData registers the
 * application name in the caller's transaction before attaching data. LerGmlId and LerEtiqueta
 * read it back by position among the text values. GravarGeoref and LerGeoref act on the active
 * document in their own transactions and rely on the same value order.
 */
using System;
using System.Collections.Generic;
using ZwSoft.ZwCAD.DatabaseServices;
using GalmeRen.VelbeLia.Core.Models;
using GalmeRen.VelbeLia.Core.Georef;
using TM = GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    public static class XDataHelper
    {
        /// <summary>
        /// XData: 1001 "GEOMUN", 1000 Municipio, Camada, GmlId, Timestamp, Hash.
        /// </summary>
        public static void AplicarXData(Transaction tr, Entity ent, TM.Feature f)
        {
            // The name is registered first, since XData must refer to an application listed in the
            // RegAppTable; the entity must already be open for write.
            GarantirRegApp(tr, ent.Database, "GEOMUN");
            // The order of the strings matters: LerGmlId finds GmlId as the third one, and the
            // timestamp uses the round-trip "o" format.
            ent.XData = new ResultBuffer(
                new TypedValue(1001, "GEOMUN"),
                new TypedValue(1000, f.Municipio),
                new TypedValue(1000, f.Camada),
                new TypedValue(1000, f.GmlId),
                new TypedValue(1000, f.TimestampDownload.ToString("o")),
                new TypedValue(1000, f.HashSnapshot));
        }

        /// <summary>Devolve o GmlId gravado (3º string do XData GEOMUN), para REATUALIZAR um existente.</summary>
        public static string LerGmlId(Entity ent)
        {
            var rb = ent.GetXDataForApplication("GEOMUN");
            if (rb == null) return null;
            // Only 1000-code strings are counted, which skips the 1001 application name, so
            // Municipio is 1, Camada 2 and GmlId 3.
            int s = 0;
            foreach (var tv in rb)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                {
                    s++;
                    if (s == 3) return (string)tv.Value;
                }
            }
            return null;
        }

        /// <summary>Lê as 3 strings KV da Etiqueta (compatível: campos ausentes = null).</summary>
        public static (string v1, string v2, string v3) LerEtiqueta(Entity ent)
        {
            var rb = ent.GetXDataForApplication("GEOMUN");
            if (rb == null) return (null, null, null);
            var l = new System.Collections.Generic.List<string>();
            foreach (var tv in rb)
                if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString) l.Add((string)tv.Value);
            // Positions beyond the stored strings come back as null, so older XData with fewer
            // fields still reads.
            return (l.Count > 0 ? l[0] : null, l.Count > 1 ? l[1] : null, l.Count > 2 ? l[2] : null);
        }

        /// <summary>Grava o georef no Xrecord GEOMUN_GEOREF dentro do NOD do DWG.</summary>
        public static void GravarGeoref(GeorefTransform t)
        {
            // Uses the active document rather than a given database, so an open document is
            // required.
            var db = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // The order is X, Y, Z, rotation, scale and EPSG, and LerGeoref reads these values
                // back by index.
                var x = new Xrecord
                {
                    Data = new ResultBuffer(
                        new TypedValue((int)DxfCode.Real, t.OffsetX),
                        new TypedValue((int)DxfCode.Real, t.OffsetY),
                        new TypedValue((int)DxfCode.Real, t.OffsetZ),
                        new TypedValue((int)DxfCode.Real, t.Rotacao),
                        new TypedValue((int)DxfCode.Real, t.Escala),
                        new TypedValue((int)DxfCode.Int32, t.Epsg)),
                };
                // Any previous entry is removed first, so each call replaces the stored georef.
                if (nod.Contains("GEOMUN_GEOREF")) nod.Remove("GEOMUN_GEOREF");  // regrava sempre
                nod.SetAt("GEOMUN_GEOREF", x);
                tr.AddNewlyCreatedDBObject(x, true);
                tr.Commit();
            }
        }

        /// <summary>Lê o georef do DWG; null se ausente.</summary>
        public static GeorefTransform LerGeoref()
        {
            var db = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains("GEOMUN_GEOREF")) return null;
                var x = (Xrecord)tr.GetObject(nod.GetAt("GEOMUN_GEOREF"), OpenMode.ForRead);
                // The first five values are cast to double, so a shorter or differently typed
                // record makes the read throw.
                var tv = x.Data.AsArray();
                return new GeorefTransform
                {
                    OffsetX = (double)tv[0].Value, OffsetY = (double)tv[1].Value, OffsetZ = (double)tv[2].Value,
                    Rotacao = (double)tv[3].Value, Escala = (double)tv[4].Value,
                    Epsg = tv.Length > 5 ? Convert.ToInt32(tv[5].Value) : 31982,
                };
            }
        }

        private static void GarantirRegApp(Transaction tr, Database db, string nome)
        {
            // The table is opened for read and upgraded only when the name is missing, so repeat
            // calls change nothing.
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(nome)) return;
            rat.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = nome };
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}
