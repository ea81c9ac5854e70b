using System.Collections.Generic;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// <summary>Um item da aba (botão ou menu), descrito sem depender do AutoCAD.</summary>
    public sealed class ItemRibbon
    {
        public string Texto, Icone, Comando, Dica;
        /// <summary>Quando não é nulo este item é um menu com estes botões dentro; Comando fica vazio.</summary>
        public List<ItemRibbon>? Subitens;
        /// <summary>
        /// Tells apart a menu from a button: a menu has a non-null Subitens list, even an empty
        /// one, and Comando stays unset.
        /// </summary>
        public bool EhMenu => Subitens != null;
    }

    /// <summary>Um painel da aba.</summary>
    public sealed class PainelRibbon
    {
        public string Titulo;
        public bool RecolherEmMenu;
        public string IconeRecolhido;
        /// <summary>Em cada item só o ícone, sem o rótulo.</summary>
        public bool SoIcone;

        /// Com o rótulo ausente na linha, o nome do botão vai para a dica — sem isso o botão
        /// ficaria irreconhecível.
        public string DicaDe(ItemRibbon it)
            => SoIcone ? it.Texto.Replace("\n", " ") + " — " + it.Dica : it.Dica;

        public readonly List<ItemRibbon> Itens = new List<ItemRibbon>();

        public void Botao(string texto, string icone, string comando, string dica)
            => Itens.Add(new ItemRibbon { Texto = texto, Icone = icone, Comando = comando, Dica = dica });

        public void Menu(string texto, string icone, params ItemRibbon[] itens)
            => Itens.Add(new ItemRibbon
            {
                Texto = texto, Icone = icone, Subitens = new List<ItemRibbon>(itens)
            });
    }

    public sealed class AbaRibbon
    {
        public string Titulo = "GeoMunicípios";
        /// <summary>
        /// RibbonBuilder finds and removes old tabs by this Id, so it must match "GEOMUN_TAB"
        /// there.
        /// </summary>
        public string Id = "GEOMUN_TAB";
        public readonly List<PainelRibbon> Paineis = new List<PainelRibbon>();

        public PainelRibbon Painel(string titulo)
        {
            var p = new PainelRibbon { Titulo = titulo };
            Paineis.Add(p);
            return p;
        }
    }
}
