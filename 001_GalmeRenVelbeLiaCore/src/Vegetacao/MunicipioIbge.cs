/* MunicipioIbge.cs
   Município do catálogo: código IBGE, slug e nome. */
namespace GalmeRen.VelbeLia.Core.Vegetacao
{
    /// <summary>
    /// Catalogue municipality: IBGE code, slug and display name.
    /// </summary>
    public sealed class MunicipioIbge
    {
        public string Codigo, Slug, Nome;
        /// <summary>
        /// Returns the name so lists and combo boxes show it directly.
        /// </summary>
        public override string ToString() { return Nome; }
    }
}
