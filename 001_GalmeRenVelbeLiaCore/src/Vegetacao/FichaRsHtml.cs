/* FichaRsHtml.cs
   Ficha da espécie a partir da própria ficha JSON (todos os campos do schema). Sem internet. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace GalmeRen.VelbeLia.Core.Vegetacao
{
    public static class FichaRsHtml
    {
        /// <summary>
        /// Maps the light codes in the JSON to display labels. Because lookups go through D, a code
        /// missing here is shown as the raw code instead of failing.
        /// </summary>
        static readonly Dictionary<string, string> Luz = new Dictionary<string, string>{{"pleno_sol","pleno sol"},{"meia_sombra","meia-sombra"},{"sombra","sombra"}};
        static readonly Dictionary<string, string> Cresc = new Dictionary<string, string>{{"lento","lento"},{"moderado","moderado"},{"rapido","rápido"}};
        static readonly Dictionary<string, string> Raiz = new Dictionary<string, string>{{"pivotante_profunda","pivotante, profunda"},{"superficial","superficial"},{"agressiva","agressiva"},{"moderada","moderada"}};
        /// <summary>
        /// Labels for the use codes in FichaRs.Usos. Both Html and Texto read them through D, so an
        /// unlisted code is printed as it stands.
        /// </summary>
        static readonly Dictionary<string, string> Usos = new Dictionary<string, string>{
            {"arborizacao_urbana","arborização urbana"},{"praca","praça"},{"calcada","calçada"},{"sob_fiacao","sob fiação"},{"canteiro","canteiro"},{"restauracao","restauração"},{"app_mata_ciliar","APP / mata ciliar"},{"frutifera","frutífera"},{"melifera","melífera"},{"ornamental","ornamental"},{"cerca_viva","cerca viva"},{"madeira","madeira"}};
        /// <summary>
        /// Only the VU, EN and CR threat categories have labels here. Any other category string
        /// from the JSON passes through D unchanged.
        /// </summary>
        static readonly Dictionary<string, string> Ameaca = new Dictionary<string, string>{{"VU","Vulnerável (VU)"},{"EN","Em perigo (EN)"},{"CR","Criticamente em perigo (CR)"}};
        /// <summary>
        /// The calendar cells use the classes fl, fr and pl. The tag classes are prov, forte and
        /// med. The mini img.on class marks the selected thumbnail and is switched by the script
        /// that Html appends at the end.
        /// </summary>
        const string Css = @"body{font:13px/1.4 'Segoe UI',Arial,sans-serif;color:#1F2A3C;margin:14px 18px;background:#fff}
h2{margin:0 0 2px;font-size:20px}h3{font-size:14px;margin:14px 0 4px;color:#1F5F8B}
.peq{font-size:11.5px;color:#56657C}.tag{display:inline-block;font-size:11px;border-radius:4px;padding:0 5px;margin:1px 2px 1px 0;background:#E8EDF4}
.prov{background:#EDE7F6;color:#4A2C82;border:1px dashed #8E79C2}.forte{background:#FDE2E1;color:#8B1A12}.med{background:#FFF0D6;color:#7A4A00}
.alertas{border:2px solid #C0392B;background:#FDECEA;border-radius:8px;padding:8px 10px;margin:10px 0}.alertas b{color:#8B1A12}
.aviso{border:1px solid #E0A800;background:#FFF6D6;border-radius:6px;padding:6px 8px;margin:6px 0;color:#5C4300}
.foto img{max-width:100%;max-height:360px;border-radius:8px;display:block}.mini{display:flex;gap:6px;margin-top:6px}
.mini img{width:64px;height:64px;object-fit:cover;border-radius:5px;cursor:pointer;border:2px solid transparent}.mini img.on{border-color:#1F5F8B}
table{border-collapse:collapse;width:100%}td{border-top:1px solid #E8EDF4;padding:3px 6px;vertical-align:top}td:first-child{color:#56657C;width:34%}
.cal{display:grid;grid-template-columns:auto repeat(12,1fr);gap:2px;font-size:11px;align-items:center}.cal span{text-align:center;border-radius:3px;padding:1px 0}
.fl{background:#F5B7D2}.fr{background:#B5D99C}.pl{background:#A9CBEA}li{margin:3px 0}a{color:#1F5F8B}";
        /// <summary>
        /// Null becomes an empty string. Other values are converted with the invariant culture, so
        /// a number such as 2.5 keeps its dot on any machine locale, and the result is then
        /// HTML-encoded.
        /// </summary>
        static string E(object s) { return System.Net.WebUtility.HtmlEncode(s == null ? "" : Convert.ToString(s, System.Globalization.CultureInfo.InvariantCulture)); }
        /// <summary>
        /// A missing or JSON-null token gives null. An array is joined with ", ", so
        /// ["argiloso","arenoso"] becomes "argiloso, arenoso". Any other token is cast to string.
        /// </summary>
        static string S(JToken t) { if (t == null || t.Type == JTokenType.Null) return null; return t.Type == JTokenType.Array ? string.Join(", ", t.Select(x => (string)x)) : (string)t; }
        /// <summary>
        /// Never returns null. A missing or null token gives an empty array, a single scalar
        /// becomes a one-element array, and null elements inside an array are dropped.
        /// </summary>
        static string[] L(JToken t) { var a = t as JArray; return a == null ? (t != null && t.Type != JTokenType.Null ? new[]{(string)t} : new string[0]) : a.Where(x => x.Type != JTokenType.Null).Select(x=>(string)x).ToArray(); }
        /// <summary>
        /// Keeps only the integer elements of an array, and anything that is not an array gives an
        /// empty result. Calendario compares these values against month positions 1 to 12.
        /// </summary>
        static int[] Ms(JToken t) { var a = t as JArray; return a == null ? new int[0] : a.Where(x => x.Type == JTokenType.Integer).Select(x=>(int)x).ToArray(); }
        /// <summary>
        /// A null key returns null, which is what lets callers write "D(...) ?? \"sem dado\"". An
        /// unknown key returns the key itself.
        /// </summary>
        static string D(Dictionary<string,string> d, string k) { string v; return k != null && d.TryGetValue(k, out v) ? v : k; }
        /// <summary>
        /// Takes the first and last array elements as the low and high ends and ignores any middle
        /// elements. [4,8] gives (4,8) and [8] gives (8,8). A null end stays null, and a missing or
        /// empty array gives (null,null).
        /// </summary>
        static (double? a, double? b) Fx(JToken t){ var a=t as JArray; if(a==null||a.Count==0)return (null,null); return ((double?)(a[0].Type!=JTokenType.Null?a[0]:null),(double?)(a[a.Count-1].Type!=JTokenType.Null?a[a.Count-1]:null));}
        static string Faixa(JToken t, string u) { var x=Fx(t); return CatalogoRs.FaixaTexto(x.a,x.b,u); }
        /// <summary>
        /// Returns an empty string when the value is null or empty, so fields that are absent leave
        /// no blank table row.
        /// </summary>
        static string Linha(string rot, string v) { return string.IsNullOrEmpty(v) ? "" : "<tr><td>"+rot+"</td><td>"+v+"</td></tr>"; }
        /// <summary>
        /// Checks ameacada_rs and then ameacada_brasil, and produces entries such as "RS:
        /// Vulnerável (VU) (fonte)". Values that are not objects are skipped. The strings are not
        /// encoded here: Html wraps them in E and Texto prints them plainly.
        /// </summary>
        static List<string> Ameacas(JObject j) { var r=new List<string>(); foreach(var par in new[]{("ameacada_rs","RS"),("ameacada_brasil","Brasil")}){ var o=j[par.Item1] as JObject; if(o!=null)r.Add(par.Item2+": "+D(Ameaca,(string)o["categoria"])+" ("+(string)o["fonte"]+")"); } return r; }
        /// <summary>
        /// Returns HTML that is already encoded field by field. It is used both for the visible
        /// caption and inside the script array, where it is set through innerHTML. A missing
        /// credito falls back to "autor não informado". The licence and the source become links
        /// only when url_licenca or pagina are present, and local and data are appended only when
        /// present.
        /// </summary>
        static string Credito(JObject foto) { if (foto == null) return ""; var lic=foto["url_licenca"]!=null?"<a href=\""+E((string)foto["url_licenca"])+"\">"+E((string)foto["licenca"])+"</a>":E((string)foto["licenca"]); return "Foto: "+E((string)foto["credito"]??"autor não informado")+" · Licença: "+lic+" · "+(foto["pagina"]!=null?"<a href=\""+E((string)foto["pagina"])+"\">"+E((string)foto["fonte"]??"origem")+"</a>":E((string)foto["fonte"]))+(foto["local"]!=null?" · "+E((string)foto["local"]):"")+(foto["data"]!=null?" · "+E((string)foto["data"]):""); }
        static string Calendario(JObject j) {
            // The index i of each entry in CatalogoRs.Meses is zero-based, so it is compared with
            // i+1 to match month numbers in the JSON. A marked month shows its name with the row's
            // colour class, and any other month shows a dot. The CSS grid expects one label column
            // followed by 12 month columns.
            string linha(string rot, int[] ms, string cls)
            { return "<b class=\"peq\">"+rot+"</b>" + string.Concat(CatalogoRs.Meses.Select((m, i)=>"<span class=\"" + (ms.Contains(i + 1) ? cls : "") + "\" title=\""+m+"\">" + (ms.Contains(i+1)?m:"·") + "</span>")); }
            // The null-conditional access makes a missing floracao, frutificacao or plantio object
            // yield an empty month list, so its row is drawn with no marks.
            var fl=Ms(j["floracao"]?["meses"]); var fr=Ms(j["frutificacao"]?["meses"]); var pl=Ms(j["plantio"]?["epoca_meses"]);
            return "<div class=\"cal\">"+linha("Flor",fl,"fl")+linha("Fruto",fr,"fr")+linha("Plantio",pl,"pl")+"</div>";
        }

        /// <summary>
        /// Builds a complete standalone HTML page. When mu is null the adherence line is skipped.
        /// The url delegate turns the arquivo and miniatura values of each photo into image src
        /// values. When provisorio is true, a tag is added next to the name.
        /// </summary>
        public static string Html(CatalogoRs cat, FichaRs f, MunicipioRs mu, bool provisorio, Func<string, string> url)
        {
            // Defaulting porte to an empty JObject makes the later porte[...] lookups return null
            // instead of throwing. Faixa then receives (null,null).
            var j = f.J; var porte = j["porte_adulto"] as JObject ?? new JObject();
            // pct is null when no municipality is given, and also whenever cat.Aderencia itself
            // returns null.
            double? pct = mu == null ? null : cat.Aderencia(f, mu);
            var fotos = (j["fotos"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var foto0 = fotos.FirstOrDefault(); var ameacas = Ameacas(j);
            var b = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><style>"+Css+"</style></head><body>");
            b.Append("<h2>"+E(f.NomeComum)+(provisorio ? " <span class=\"tag prov\" style=\"font-size:12px;vertical-align:3px\" title=\"Ainda sem modelo 3D próprio: planta com um modelo genérico do tipo e da folhagem da ficha; a árvore é gravada com esta espécie\">modelo provisório</span>":"") + "</h2>");
            b.Append("<div><i>"+E(f.NomeCientifico)+"</i> · "+E(f.Familia)+"</div>");
            // Skips the first entry of NomesComuns, so this line appears only when the array holds
            // at least two names.
            if (f.NomesComuns.Length > 1) b.Append("<div class=\"peq\">Também: "+E(string.Join(", ", f.NomesComuns.Skip(1)))+"</div>");
            if (f.Sinonimos.Length > 0) b.Append("<div class=\"peq\">Sinônimos: <i>"+E(string.Join("; ", f.Sinonimos))+"</i></div>");
            // The red box is shown when there is at least one alert code or one threat entry. The
            // threat line inside it is added only in the second case.
            if (f.Alertas.Length > 0 || ameacas.Count > 0) {
                b.Append("<div class=\"alertas\"><b>⚠ Atenção</b><div>");
                // CatalogoRs.Alerta returns a flag and a text for each alert. A true forte flag
                // picks the red tag style, and otherwise the amber style is used.
                foreach (var a in f.Alertas) { var t=CatalogoRs.Alerta(a); b.Append("<span class=\"tag "+(t.forte?"forte":"med")+"\">"+E(t.txt)+"</span> "); }
                b.Append("</div>");
                if (ameacas.Count>0) b.Append("<div style=\"margin-top:4px\"><b>Ameaçada de extinção</b> — "+E(string.Join("; ",ameacas))+"</div>");
                b.Append("</div>");
            }
            // Every origin other than nativa_rs gets the warning box. The extra advice sentence is
            // added only for nativa_brasil_nao_rs.
            if (f.Origem != "nativa_rs")
                b.Append("<div class=\"aviso\"><b>"+E(D(CatalogoRs.Origens,f.Origem))+".</b> "+(f.Origem=="nativa_brasil_nao_rs"?"Indicada só onde há registro; confira com um especialista.":"")+"</div>");
            // A percentage below cat.IndicadaMin switches the line to the aviso style and appends
            // the not-native note. A null percentage shows a dash in the plain style.
            if (mu != null)
                b.Append("<div class=\""+((pct!=null && pct<cat.IndicadaMin)?"aviso":"peq")+"\">Aderência à região de <b>"+E(mu.Nome)+"</b>: "+(pct==null?"—":CatalogoRs.Pct(pct.Value))+(pct!=null && pct<cat.IndicadaMin?" — não é nativa desta região do RS (pode plantar, com aviso).":"")+"</div>");
            // foto principal com crédito e miniaturas, ou aviso de que não há foto
            if (foto0 != null) {
                // The ids fimg and fcred are the elements the thumbnail script rewrites. Credito
                // is appended without E because its output is already encoded HTML.
                b.Append("<div class=\"foto\"><img id=\"fimg\" alt=\""+E(f.NomeComum)+"\" src=\""+E(url((string)foto0["arquivo"]))+"\"><div class=\"peq\" id=\"fcred\">"+Credito(foto0)+"</div>");
                // Thumbnails are drawn only when there are two or more photos. Each data-i value
                // is the photo's position in fotos, which is the same order as the F array in the
                // script, and the first thumbnail starts with the "on" class.
                if (fotos.Count > 1) { b.Append("<div class=\"mini\">"); for (int i=0;i<fotos.Count;i++) b.Append("<img data-i=\""+i+"\" class=\""+(i==0?"on":"")+"\" alt=\"\" src=\""+E(url((string)fotos[i]["miniatura"]))+"\">"); b.Append("</div>"); }
                b.Append("</div>");
            } else {
                b.Append("<div class=\"peq\">Sem foto de licença livre ainda.</div>");
            }
            // A missing descricao_curta leaves an empty paragraph, because E(null) gives "".
            b.Append("<p>"+E(S(j["descricao_curta"]))+"</p>");
            var fl=j["floracao"] as JObject; var fr=j["frutificacao"] as JObject; var pl=j["plantio"] as JObject;
            // endemica_brasil is read as bool?, so a missing value counts as not endemic. The copa
            // and tronco parts appear only when their values are arrays. Rows whose encoded value
            // ends up empty are dropped by Linha.
            b.Append("<h3>Características</h3><table>")
             .Append(Linha("Tipo · origem", E(D(CatalogoRs.Tipos,f.Tipo))+" · "+E(D(CatalogoRs.Origens,f.Origem))+(((bool?)j["endemica_brasil"])==true?" · endêmica do Brasil":"")))
             .Append(Linha("Porte adulto", "altura "+Faixa(porte["altura_m"]," m")+(porte["copa_m"] is JArray?" · copa "+Faixa(porte["copa_m"]," m"):"")+(porte["dap_cm"] is JArray?" · tronco "+Faixa(porte["dap_cm"]," cm"):"")))
             .Append(Linha("Crescimento", E(D(Cresc,S(j["crescimento"])))))
             .Append(Linha("Folhagem", E(D(CatalogoRs.Folhagens,f.Folhagem))))
             .Append(Linha("Raiz", E(D(Raiz,S(j["raiz"])))))
             .Append(Linha("Luz", E(string.Join(", ", L(j["luz"]).Select(x=>D(Luz,x))))))
             .Append(Linha("Geada", E(D(CatalogoRs.Geadas,f.Geada) ?? "sem dado")+(j["clima_obs"]!=null && j["clima_obs"].Type!=JTokenType.Null?"<div class=\"peq\">"+E(S(j["clima_obs"]))+"</div>":"")))
             .Append(Linha("Solo", E(S(j["solo"]))))
             .Append(Linha("Regiões do RS", E(string.Join("; ",f.Regioes.Select(r=>{ string nm; return cat.Regioes.TryGetValue(r,out nm)?nm:r; })))))
             .Append(Linha("Altitude natural", f.AltitudeMin==null?"sem dado":E(f.AltitudeMin+"–"+f.AltitudeMax+" m")))
             .Append(Linha("Flor", E(((string)(fl==null?null:fl["cor"])??"").Replace('_',' ')) + (fl!=null && fl["obs"]!=null&&fl["obs"].Type!=JTokenType.Null?"<div class=\"peq\">"+E((string)fl["obs"])+"</div>":"") ))
             .Append(Linha("Fruto", E(fr==null?"":(string)fr["tipo"]) + (((bool?)(fr==null?null:fr["comestivel"]))==true?" · comestível":"") + (((bool?)(fr==null?null:fr["fauna"]))==true?" · atrai fauna":"") + (fr!=null && fr["obs"]!=null&&fr["obs"].Type!=JTokenType.Null?"<div class=\"peq\">"+E((string)fr["obs"])+"</div>":"") ))
             .Append(Linha("Usos", E(string.Join(", ", f.Usos.Select(u=>D(Usos,u))))))
             .Append("</table>");
            b.Append("<h3>Calendário no RS</h3>").Append(Calendario(j));
            // Espaçamento falls back to "sem dado específico" unless plantio.espacamento_m is an
            // array. The Plantio and Manejo rows disappear when their text is missing.
            b.Append("<h3>Plantio e manejo</h3><table>")
             .Append(Linha("Espaçamento", pl!=null && pl["espacamento_m"] is JArray ? E(Faixa(pl["espacamento_m"]," m")) : "sem dado específico"))
             .Append(Linha("Plantio", E(S(pl==null?null:pl["obs"]))))
             .Append(Linha("Manejo", E(S(j["manejo_obs"]))))
             .Append("</table>");
            b.Append("<h3>Referências</h3><ol>");
            foreach (var r in (j["referencias"] as JArray ?? new JArray()).OfType<JObject>()) {
                // Builds "Autor (ano). Título. Editora." and leaves out the year and the publisher
                // when they are missing or null.
                string quem = E(S(r["autor"])) + (r["ano"]!=null&&r["ano"].Type!=JTokenType.Null?" ("+E(S(r["ano"]))+")":"") + ". " + E(S(r["titulo"])) + (r["editora_veiculo"]!=null&&r["editora_veiculo"].Type!=JTokenType.Null?". "+E(S(r["editora_veiculo"])):"") + ".";
                // The whole citation becomes a link when url is present. The usado_para values,
                // whether a single string or an array, are appended as a small trailing note.
                b.Append("<li>"+(r["url"]!=null&&r["url"].Type!=JTokenType.Null?"<a href=\""+E(S(r["url"]))+"\">"+quem+"</a>":quem)+(L(r["usado_para"]).Length>0?" <span class=\"peq\">— "+E(string.Join(", ",L(r["usado_para"])))+"</span>":"")+"</li>");
            }
            // This line is written even when confianca is missing, in which case the bold part is
            // empty.
            b.Append("</ol><div class=\"peq\">Confiança dos dados: <b>"+E(S(j["confianca"]))+"</b>.</div>");
            // Research notes go into a collapsed details block, and only when the field exists and
            // is not null.
            if (j["notas_pesquisa"] != null && j["notas_pesquisa"].Type != JTokenType.Null) b.Append("<details><summary class=\"peq\">Notas da pesquisa</summary><div class=\"peq\">"+E(S(j["notas_pesquisa"]))+"</div></details>");
            b.Append("<div class=\"peq\" style=\"margin-top:10px\">Fichas: pesquisa GalmeRen (Flora e Funga do Brasil, Embrapa, UFRGS, UFSM, UFPel). Aderência: IBGE, Vegetação 1:250.000. Fotos: iNaturalist e Wikimedia Commons, com autor e licença em cada ficha.</div>");
            // The same two-or-more-photos condition as the thumbnails, so the script runs only
            // when there are thumbnails to bind. Each F entry holds a src and a cred built the
            // same way as the first photo's.
            if (fotos.Count > 1) {
                var arr = new JArray(fotos.Select(x => new JObject{["src"]=url((string)x["arquivo"]),["cred"]=Credito(x)}));
                // Clicking a thumbnail reads its data-i value, swaps the main image src and
                // caption from F, and moves the "on" class to the clicked thumbnail.
                b.Append("<script>var F="+arr.ToString(Newtonsoft.Json.Formatting.None)+";document.querySelectorAll('.mini img').forEach(function(im){im.onclick=function(){var x=F[+im.getAttribute('data-i')];"
                 + "document.getElementById('fimg').src=x.src;document.getElementById('fcred').innerHTML=x.cred;document.querySelectorAll('.mini img').forEach(function(y){y.className=y===im?'on':'';});};});</script>");
            }
            b.Append("</body></html>");
            return b.ToString();
        }

        /// <summary>
        /// Builds a plain-text summary with no HTML encoding and a subset of the fields. It
        /// includes the name, synonyms, alerts, threat, origin, adherence, description, size,
        /// foliage, frost, altitude, uses, references and the first photo's credit.
        /// </summary>
        public static string Texto(CatalogoRs cat, FichaRs f, MunicipioRs mu, bool provisorio)
        {
            var j = f.J; var porte = j["porte_adulto"] as JObject ?? new JObject();
            var b = new StringBuilder();
            b.AppendLine(f.NomeComum + (provisorio ? "  [modelo provisório]" : ""));
            b.AppendLine(f.NomeCientifico + " · " + f.Familia);
            if (f.Sinonimos.Length > 0) b.AppendLine("Sinônimos: " + string.Join("; ", f.Sinonimos));
            // Alerts are listed by their text only, joined with commas after a blank line. The
            // forte flag is ignored here.
            if (f.Alertas.Length > 0) b.AppendLine().AppendLine("⚠ ATENÇÃO: " + string.Join(", ", f.Alertas.Select(a => CatalogoRs.Alerta(a).txt)));
            var ameacas = Ameacas(j);
            if (ameacas.Count > 0) b.AppendLine("Ameaçada de extinção — " + string.Join("; ", ameacas));
            b.AppendLine("Origem: " + D(CatalogoRs.Origens,f.Origem));
            // Adherence is computed only when a municipality is given, and a null result prints a
            // dash.
            if (mu != null) { double? p = cat.Aderencia(f,mu); b.AppendLine("Aderência à região de " + mu.Nome + ": " + (p==null?"—":CatalogoRs.Pct(p.Value))); }
            b.AppendLine().AppendLine(S(j["descricao_curta"]));
            // Unlike Html, the trunk diameter is not included here. The crown size is added only
            // when copa_m is an array.
            b.AppendLine().AppendLine("Tipo: " + D(CatalogoRs.Tipos,f.Tipo) + " · porte adulto: altura " + Faixa(porte["altura_m"]," m") + (porte["copa_m"] is JArray?" · copa " + Faixa(porte["copa_m"]," m"):""));
            b.AppendLine("Folhagem: " + D(CatalogoRs.Folhagens,f.Folhagem) + " · geada: " + (D(CatalogoRs.Geadas,f.Geada) ?? "sem dado"));
            b.AppendLine("Altitude natural: " + (f.AltitudeMin==null?"sem dado":f.AltitudeMin+"–"+f.AltitudeMax+" m"));
            b.AppendLine("Usos: " + string.Join(", ", f.Usos.Select(u=>D(Usos,u))));
            b.AppendLine().AppendLine("Referências:");
            // Each reference becomes one indented line of author, year, title and url. Missing
            // parts are left empty rather than omitted.
            foreach (var r in (j["referencias"] as JArray ?? new JArray()).OfType<JObject>()) b.AppendLine("  - " + S(r["autor"]) + " (" + S(r["ano"]) + "). " + S(r["titulo"]) + ". " + S(r["url"]));
            var foto0 = (j["fotos"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault();
            // Only the first photo is credited, using its credito, licenca and pagina fields.
            if (foto0 != null) b.AppendLine().AppendLine("Foto: " + (string)foto0["credito"] + " · Licença: " + (string)foto0["licenca"] + " · " + (string)foto0["pagina"]);
            return b.ToString();
        }
    }
}
