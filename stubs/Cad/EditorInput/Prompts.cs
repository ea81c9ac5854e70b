// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.EditorInput): prompt options, their results and keywords.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        None,
        Keyword,
        Cancel,
        Error,
        Other,
    }

    public sealed class KeywordCollection
    {
        private readonly List<string> _palavras = new List<string>();

        public void Add(string globalName)
        {
            if (!string.IsNullOrEmpty(globalName)) _palavras.Add(globalName);
        }

        // Keyword taken when the answer is Enter.
        public string Default { internal get; set; }

        internal int Count => _palavras.Count;

        internal string Lista => string.Join("/", _palavras);

        // The keyword an answer names: the whole word or an unambiguous start of it, any case,
        // with or without the leading underscore.
        internal string Achar(string resposta)
        {
            string r = (resposta ?? "").Trim().TrimStart('_');
            if (r.Length == 0) return null;
            foreach (string p in _palavras)
                if (string.Equals(p, r, StringComparison.OrdinalIgnoreCase)) return p;
            string achada = null;
            foreach (string p in _palavras)
            {
                if (!p.StartsWith(r, StringComparison.OrdinalIgnoreCase)) continue;
                if (achada != null) return null;
                achada = p;
            }
            return achada;
        }
    }

    public class PromptOptions
    {
        internal PromptOptions(string message)
        {
            Message = message ?? "";
        }

        internal string Message { get; }

        public KeywordCollection Keywords { get; } = new KeywordCollection();

        public bool AllowNone { internal get; set; }

        public bool AppendKeywordsToMessage { internal get; set; } = true;

        // The prompt as printed: the message, then the keywords and the default in brackets.
        internal string Texto(string padrao = null)
        {
            string m = Message.Trim();
            bool doisPontos = m.EndsWith(":");
            if (doisPontos) m = m.Substring(0, m.Length - 1).TrimEnd();
            if (AppendKeywordsToMessage && Keywords.Count > 0) m += " [" + Keywords.Lista + "]";
            padrao = padrao ?? Keywords.Default;
            if (!string.IsNullOrEmpty(padrao)) m += " <" + padrao + ">";
            return m + ": ";
        }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }

        public bool AllowArbitraryInput { internal get; set; }

        public Point3d BasePoint { internal get; set; }

        public bool UseBasePoint { internal get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        // The command line here reads whole lines, so an answer may hold spaces either way.
        public bool AllowSpaces { internal get; set; }
    }

    public sealed class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }

        public bool AllowNegative { internal get; set; } = true;

        public bool AllowZero { internal get; set; } = true;

        public double DefaultValue { internal get; set; }

        public bool UseDefaultValue { internal get; set; }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords) : base(messageAndKeywords) { }

        // The message already shows the keywords; the second argument lists them, separated by spaces.
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
        {
            AppendKeywordsToMessage = false;
            foreach (string k in (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                Keywords.Add(k);
        }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Permitidas = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message) : base(message) { }

        internal string Rejeicao { get; private set; } = "Objeto de tipo não permitido.";

        public void SetRejectMessage(string message)
        {
            Rejeicao = message;
        }

        /// <summary>
        /// Nothing here requires SetRejectMessage to be called first, and Rejeicao falls back to
        /// its own default text; AutoCAD throws from AddAllowedClass when no reject message has
        /// been set.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            Permitidas.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        }
    }

    public sealed class PromptSelectionOptions : PromptOptions
    {
        public PromptSelectionOptions() : base("Selecione objetos: ") { }

        public string MessageForAdding { internal get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult ?? "";
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }

        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string stringResult = null) : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value, string stringResult = null) : base(status, stringResult)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId, string stringResult = null) : base(status, stringResult)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }
    }

    /// <summary>
    /// Only a count and a copy of the ids are offered; AutoCAD's SelectionSet can also be indexed
    /// and enumerated as SelectedObject items.
    /// </summary>
    public sealed class SelectionSet
    {
        private readonly ObjectId[] _ids;

        internal SelectionSet(ObjectId[] ids)
        {
            _ids = ids;
        }

        public int Count => _ids.Length;

        public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
    }

    // Keeps the entities whose type (DXF name, code 0) and layer (code 8) match; a value may list
    // several names separated by commas and use * and ? as wildcards.
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] _valores;

        public SelectionFilter(TypedValue[] value)
        {
            _valores = value ?? new TypedValue[0];
        }

        /// <summary>
        /// Only codes 0 and 8 are tested; entries with any other code, including -4 logical
        /// grouping, are passed over and accept every entity, whereas AutoCAD applies them all.
        /// </summary>
        internal bool Aceita(string dxfName, string layer)
        {
            foreach (TypedValue tv in _valores)
            {
                string v = Convert.ToString(tv.Value) ?? "";
                if (tv.TypeCode == 0 && !Casa(v, dxfName)) return false;
                if (tv.TypeCode == 8 && !Casa(v, layer)) return false;
            }
            return true;
        }

        /// <summary>
        /// Only * and ? act as wildcards, with commas separating patterns; AutoCAD's other wildcard
        /// characters such as #, @, ~ and [...] are matched literally here.
        /// </summary>
        private static bool Casa(string padroes, string valor)
        {
            foreach (string p in padroes.Split(','))
            {
                string re = "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(valor ?? "", re, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
