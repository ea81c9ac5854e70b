using System.Collections.Generic;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    // Modelo puro de dados da faixa de opções do ZWCAD, sem nenhuma dependência de interface.
    public sealed class ItemRibbon
    {
        public string Texto;
        public string Icone;     // nome base do PNG em Resources (sem tamanho, sem extensão)
        public string Comando;   // comando enviado quando o botão é clicado
        public string Dica;
        /// <summary>
        /// Null and an empty list mean different things: an empty list is still a menu, with no
        /// entries.
        /// </summary>
        public List<ItemRibbon> Subitens;   // null = botão simples; preenchido = menu com subitens
        public bool EhMenu => Subitens != null;
    }

    public sealed class PainelRibbon
    {
        public string Titulo;
        public readonly List<ItemRibbon> Itens = new List<ItemRibbon>();

        /// <summary>Com SoIcone ligado, o texto do botão passa a abrir a dica.</summary>
        public string DicaDe(ItemRibbon it)
            => SoIcone ? it.Texto.Replace("\n", " ") + " — " + it.Dica : it.Dica;
        public bool RecolherEmMenu;
        public string IconeRecolhido;
        /// <summary>Painel apenas com ícones: os botões não mostram texto.</summary>
        public bool SoIcone;

        public void Botao(string texto, string icone, string comando, string dica)
        {
            Itens.Add(new ItemRibbon { Texto = texto, Icone = icone, Comando = comando, Dica = dica });
        }

        /// <summary>Menu suspenso com a lista de subitens.</summary>
        public void Menu(string texto, string icone, params ItemRibbon[] itens)
            => Itens.Add(new ItemRibbon { Texto = texto, Icone = icone, Subitens = new List<ItemRibbon>(itens) });
    }

    public sealed class AbaRibbon
    {
        public string Titulo = "GeoMunicípios";
        /// <summary>
        /// RibbonBuilder finds and removes old tabs by this id, so it has to stay unique and stable
        /// from one build to the next.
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
