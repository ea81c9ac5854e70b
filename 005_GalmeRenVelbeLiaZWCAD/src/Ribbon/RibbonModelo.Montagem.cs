/*
 * Describes the ribbon tab as plain data: panels, buttons and menus, each with label, icon name,
 * command and tooltip. MontarCompleta builds the full tab and gates it on the license flag. Montar
 * applies a collapse level to a freshly built tab, and LarguraEstimada prices a built tab using a
 * caller-supplied text-measuring function and weights. NivelPara ties these together by building
 * and measuring levels from 0 upward until one fits. The only shared state is the fixed
 * OrdemSoIcone list, so results depend only on the arguments.
 */
using System;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// <summary>
    /// Descrição da faixa, sem depender de WPF nem de ZWCAD: dá para conferir em teste que
    /// cada parte do plugin está em um painel.
    /// </summary>
    public static class RibbonModelo
    {
        static ItemRibbon Item(string texto, string icone, string comando, string dica)
        {
            return new ItemRibbon { Texto = texto, Icone = icone, Comando = comando, Dica = dica };
        }

        /// <summary>Níveis de encolhimento: 0 completa, um a mais a cada nível, até tudo em uma linha.</summary>
        public static int NivelMaximo { get { return 1 + OrdemSoIcone.Length; } }

        /// <summary>
        /// Largura que a faixa pede: quanto maior o maior texto,
        /// mais painéis no mesmo nível e menos encolhimento. A aba cabe quando esta conta fica
        /// igual ou menor que a área disponível.
        /// </summary>
        public static double LarguraEstimada(AbaRibbon aba, Func<string, double> textoPx, Medidas m)
        {
            // The width is a sum over panels. Each panel takes the larger of its button row and
            // its title, plus FolgaPainel, and the total is scaled by Fator at the end.
            double total = 0;
            foreach (PainelRibbon p in aba.Paineis)
            {
                double linha = 0;
                foreach (ItemRibbon it in p.Itens)
                {
                    double rotulo = 0;
                    // Icon-only panels skip the label, so each of their items costs m.Icone +
                    // m.FolgaBotao; with the defaults that is 32 + 10 = 42.
                    if (!p.SoIcone)
                        // O rótulo mais largo decide a largura do botão.
                        foreach (string l in it.Texto.Split('\n')) rotulo = Math.Max(rotulo, textoPx(l) * m.FatorTexto);
                    // A labelled item is at least icon-wide. With the defaults, a widest line
                    // measured at 70 gives max(32, 70) + 10 = 80, and one measured at 20 still
                    // gives 32 + 10 = 42.
                    linha += Math.Max(m.Icone, rotulo) + m.FolgaBotao;
                }
                // The title also counts, so a panel with a few narrow buttons can still be as wide
                // as its heading plus 16.
                double titulo = textoPx(p.Titulo) * m.FatorTexto + m.FolgaTitulo;
                total += Math.Max(linha, titulo) + m.FolgaPainel;
            }
            return total * m.Fator;
        }

        /// <summary>Nível de encolhimento para a largura pedida (ou NivelMaximo se nenhum nível anterior cabe).</summary>
        public static int NivelPara(double largura, bool liberada, string motivo, Func<string, double> textoPx, Medidas m)
        {
            // Levels are tried from least to most collapsed, and the first whose estimate does not
            // exceed largura wins. Each try builds and measures a whole new tab.
            for (int n = 0; n < NivelMaximo; n++)
                if (LarguraEstimada(Montar(liberada, motivo, n), textoPx, m) <= largura) return n;
            // Level NivelMaximo is returned without measuring it, so it is the fallback even when
            // it does not fit either.
            return NivelMaximo;
        }

        // 0 completa; cada nível a mais tira um alvo até ficar tudo em uma linha: primeiro
        // os menos usados, o painel de arquivos (o de uso diário) fica por último.
        static readonly string[] OrdemSoIcone = { "Panorâmicas", "Superfície", "Vegetação", "Importar por área", "Visualização", "Conexão", "Arquivos" };
        /// <summary>
        /// A level of zero or below returns the full tab. Level 1 only folds panels marked
        /// RecolherEmMenu into menus, and each further level makes one more listed panel icon-only,
        /// up to 8, where all seven are icon-only.
        /// </summary>
        public static AbaRibbon Montar(bool liberada, string motivo, int nivel = 0)
        {
            // A new tab is built on every call, so the changes below never carry over between
            // levels.
            AbaRibbon aba = MontarCompleta(liberada, motivo);
            if (nivel <= 0) return aba;
            // Os painéis marcados para recolher viram um botão com menu; os da lista de
            // encolhimento viram só ícones, na ordem, conforme o nível.
            foreach (PainelRibbon p in aba.Paineis)
            {
                // A panel with a single item is left as it is, because folding it would not save
                // width.
                if (p.RecolherEmMenu && p.Itens.Count > 1)
                {
                    ItemRibbon[] sub = p.Itens.ToArray();
                    // The subitems are reused as menu entries, and menu entries show on one line,
                    // so their line breaks become spaces.
                    foreach (ItemRibbon si in sub) si.Texto = si.Texto.Replace("\n", " ");
                    // The items are cleared before Menu runs, so the menu becomes the panel's only
                    // item.
                    p.Itens.Clear();
                    // The menu caption breaks after " ao ", so "Enviar ao Portal" shows as "Enviar
                    // ao" over "Portal".
                    p.Menu(p.Titulo.Replace(" ao ", " ao\n"), p.IconeRecolhido, sub);
                }
                // The match is an exact, case-sensitive comparison with the title, and a title not
                // in the list gives -1 and is left alone.
                int i = Array.IndexOf(OrdemSoIcone, p.Titulo);
                // For example, at level 3 only indexes 0 and 1 ("Panorâmicas", "Superfície")
                // become icon-only.
                if (i >= 0 && i < nivel - 1) p.SoIcone = true;
            }
            return aba;
        }

        static AbaRibbon MontarCompleta(bool liberada, string motivo)
        {
            AbaRibbon aba = new AbaRibbon();
            PainelRibbon lic = aba.Painel("Licença");
            // The label and tooltip follow the license state, and motivo is spliced between the
            // two sentences of the tooltip.
            lic.Botao(liberada ? "Licença" : "Licença\n(bloqueado)", "licenca", "GMLICENCA",
                (liberada ? "Licença liberada. " : "O GeoMunicípios está BLOQUEADO. ") + motivo + " Clique para ver a situação, informar a chave ou validar de novo.");

            // Without a license the tab has only the license panel with two buttons. Montar then
            // finds no listed panel, so every level has the same width.
            if (!liberada) { lic.Botao("Atualizações", "atualizar", "GMATUALIZAR", "Verifica se há versão nova do GeoMunicípios. Disponível mesmo sem licença."); return aba; }

            // Panels appear in the order they are added here, and that order is also the order in
            // which their widths are summed.
            PainelRibbon arq = aba.Painel("Arquivos");
            // Each button carries the command sent to the drawing and an icon name, which the
            // palette looks up as a resource with a 16.png or .png suffix.
            arq.Botao("Importar", "abrir", "GMIMPORTAR", "Importa arquivos de dados espaciais (SHP, DXF, KML/KMZ, GeoJSON, GPKG, GML, GPX, CSV, MapInfo, FlatGeobuf, File Geodatabase, OSM...) e desenha no CAD, convertendo o sistema de coordenadas para o do desenho. Motor GDAL/OGR fora do processo.");
            arq.Botao("Exportar", "exportar", "GMEXPORTAR", "Exporta feições do desenho para os formatos GIS/CAD mais usados, com transformação entre sistemas de coordenadas. Motor GDAL/OGR fora do processo.");

            PainelRibbon con = aba.Painel("Conexão");
            // \n splits a label into two lines, and the width estimate counts only the wider line.
            con.Botao("Sistema de\nCoordenadas", "sc", "GMSC", "Define a transformação do desenho para EPSG:31982 (SIRGAS 2000 / UTM 22S)");
            con.Botao("Conectar", "conectar", "GMCONECTAR", "Login no portal GeoMunicípios com usuário e senha. Marcado \"Lembrar\", o ZWCAD reconecta sozinho nas próximas vezes");
            con.Botao("Gerenciar\nArmazenamento", "cache", "GMCACHE", "Gerenciador de armazenamento: escolha a pasta onde tudo é baixado e reaproveitado, veja quanto ocupa, troque o local ou limpe. Nada é apagado sozinho");
            con.Botao("Atualizações", "atualizar", "GMATUALIZAR", "Verifica se há versão nova do GeoMunicípios, mostra o que mudou e permite atualizar ou voltar a uma versão anterior. A troca vale na próxima abertura do ZWCAD");

            PainelRibbon vis = aba.Painel("Visualização");
            vis.Botao("OrtoFoto e\nRaster", "orto", "GMORTOFOTO", "Catálogo de rasters do município (ortofoto, MDT, MDS...): escolha o raster, a área e a resolução; baixa para um pacote local e exibe acompanhando o zoom, funcionando até sem internet");
            vis.Botao("Ortofoto\nOffline", "orto", "GMORTOOFFLINE", "Baixa a ortofoto do município inteira para o PC (mostra o tamanho antes e confere a permissão). O Mapa de Fundo passa a ler dela antes da internet e, sem conexão, funciona só com ela");
            vis.Botao("Camadas\nde Mapa", "camadas", "GMCAMADAS", "Catálogo do município: traz as camadas para o desenho (WMS/WMTS para raster, WFS para vetor)");
            vis.Botao("Mapa de\nFundo", "mapafundo", "GMMAPAFUNDO", "Mapa de fundo web (Google, Esri/ArcGIS, OpenStreetMap, USGS) que acompanha o zoom, reprojetado para o sistema de coordenadas do desenho");
            vis.Botao("Tabela de\nAtributos", "tabela", "GMTABELA", "Abre a tabela de atributos das feições do desenho; detecta as camadas já presentes e recupera os atributos do servidor");
            vis.Botao("Exibir /\nOcultar", "ocultar", "GMOCULTAR", "Liga e desliga as camadas do GeoMunicípios já presentes no desenho");
            vis.Botao("Geoportal", "geoportal", "GMGEOPORTAL", "Abre o geoportal numa janela ao lado do desenho. O modelo 3D aparece ali com a qualidade do Cesium — o viewport do CAD reduz a textura para conseguir desenhar em tempo real");

            PainelRibbon m3d = aba.Painel("Importar por área");
            m3d.Botao("Modelo 3D", "modelo3d", "GM3D", "Malha do modelo 3D recortada pela sua área: a FORMA, para corte, interseção e apoio. O CAD não exibe textura em malha — para cor, use Modelo 3D + Nuvem");
            m3d.Botao("Modelo 3D +\nNuvem", "modelo3dnp", "GM3DNP", "Malha cinza para a forma e a nuvem densa original por cima para a cor. A nuvem vem do levantamento, não de reamostragem — e aceita OSNAP, então dá para desenhar sobre ela");
            m3d.Botao("Nuvem de\nPontos", "nuvem", "GMNUVEM", "Nuvem de pontos + classificação num passo: marque as classes no formulário, escolha a forma da área e receba cada classe como camada (solo, ruas, vegetação, edificações...). Rode de novo para ligar/desligar classes na hora");

            PainelRibbon env = aba.Painel("Enviar ao Portal");
            // This is the only panel marked to fold into a menu at level 1 and above;
            // IconeRecolhido is the icon that menu uses.
            env.RecolherEmMenu = true; env.IconeRecolhido = "enviarcamada";
            env.Botao("Enviar\nCamada", "enviarcamada", "GMENVIARCAMADA", "Envia ao portal entidades do desenho (seleção, uma camada ou tudo) como GeoPackage no sistema de coordenadas do desenho, com os atributos das feições que vieram do portal ou de arquivo. Você escolhe o título e quem vê");
            env.Botao("Enviar\nOrtofoto", "enviarorto", "GMENVIARORTO", "Envia uma ortofoto ou qualquer raster georreferenciado (GeoTIFF/TIF, JP2...) do disco, ou uma imagem já inserida no desenho. Vai como GeoTIFF otimizado para a web, no sistema de coordenadas certo");
            env.Botao("Enviar\nModelo 3D", "enviar3d", "GMENVIAR3D", "Envia um modelo 3D em Tiled Model (.zip) para o visualizador 3D do portal");
            env.Botao("Enviar\nNuvem", "enviarnuvem", "GMENVIARNUVEM", "Envia uma nuvem de pontos LAZ/LAS. O .rcs do ReCap com o mesmo nome vai junto, como a versão para AutoCAD, e o portal liga os dois sozinho");

            PainelRibbon veg = aba.Painel("Vegetação");
            veg.Botao("Vegetação", "vegetacao", "GMVEG", "Abre a palheta de vegetação: as espécies da biblioteca local em cartões (miniatura, nome comum e científico, porte). Clique numa espécie e depois clique no desenho para plantar — com OSNAP a planta pousa no chão do modelo 3D ou da nuvem. Cada planta é um bloco único, já no porte certo, que dá para selecionar e redimensionar");
            veg.Botao("Gerenciador\nde Plantas", "vegcatalogo", "GMPLANTAS", "Gerenciador de Plantas (GMPLANTAS; o GMVEGCATALOGO continua valendo): as espécies do portal conectado com filtros (nativas do RS, exóticas, frutíferas, ornamentais, porte) e prévia 3D; a biblioteca do PC (sem internet, favoritos); os seus envios e, para o administrador, os pendentes de aprovação; e o envio de planta nova por foto, por arquivo 3D ou do próprio desenho. Insere uma a uma, em linha ou em área, com a ficha da espécie em cada planta, e faz o inventário (CSV e GeoJSON) e a publicação no mapa do município");
            veg.Botao("Pasta da\nBiblioteca", "vegpasta", "GMVEGPASTA", "Define a pasta local da biblioteca de vegetação (a que contém o catalogo.json com as espécies, miniaturas e blocos). É lembrada entre as sessões");
            veg.Botao("Importar\nEspécie", "vegimport", "GMVEGIMPORTAR", "Aponte uma pasta com modelos 3D (.3ds, .obj, .fbx, .glb) e o plugin converte cada um no bloco colorido da espécie, com uma tela de prévia/ajuste (nome, categoria, porte). O resultado entra na biblioteca e aparece na palheta");
            veg.Botao("Espécies do\nInventário On-line", "vegespecies", "GMESPECIESRS", "Espécies do inventário on-line do GeoMunicípios: catálogo do portal, indicadas para o município do desenho, com ficha e modelo 3D (funciona sem internet com a cópia baixada)");

            PainelRibbon sup = aba.Painel("Superfície");
            sup.Botao("Nova\nSuperfície", "superficie", "GMSUPERFICIE", "Gestão da Superfície: cria uma malha TIN do terreno a partir da nuvem de solo classificada, de pontos do desenho ou da malha do Modelo 3D. Base para curvas, amenização e edição de triângulos");
            sup.Botao("Curvas de\nNível", "curvas", "GMSUPCURVAS", "Gera as curvas de nível a partir da superfície TIN (intervalo intermediário e mestre) como polilinhas 3D nas camadas GEOM_MDT_CURVAS e GEOM_MDT_CURVAS_MESTRA");
            // Editar is built as a menu at every level, not just when collapsing, and holds ten
            // entries, including two GM3D commands for 3D model meshes.
            sup.Menu("Editar", "supeditar", new ItemRibbon { Texto = "Apagar Triângulo", Icone = "supapagar", Comando = "GMSUPAPAGAR", Dica = "Delete Line: clique nos triângulos para removê-los (faces erradas, bordas, vãos)" }, new ItemRibbon { Texto = "Recortar e Unir", Icone = "suprecortar", Comando = "GMSUPRECORTAR", Dica = "Contorne um morro ou ruído (solo mal filtrado): os triângulos de dentro saem e o buraco é fechado ligando as bordas aos vizinhos, mantendo a superfície contínua. Pergunta se mantém ou desfaz" }, new ItemRibbon { Texto = "Limpar Borda", Icone = "suplimpar", Comando = "GMSUPLIMPAR", Dica = "Maximum triangle length: remove de uma vez os triângulos com aresta longa" }, new ItemRibbon { Texto = "Trocar Aresta", Icone = "suptroca", Comando = "GMSUPTROCA", Dica = "Swap Edge: troca a diagonal de dois triângulos vizinhos a clique" }, new ItemRibbon { Texto = "Suavizar", Icone = "supsuave", Comando = "GMSUPSUAVIZAR", Dica = "Smooth: suaviza as cotas por média dos vizinhos (laplaciano); a borda fica fixa" }, new ItemRibbon { Texto = "Elevar / Rebaixar", Icone = "supelevar", Comando = "GMSUPELEVAR", Dica = "Raise/Lower: desloca toda a superfície em Z (negativo rebaixa)" }, new ItemRibbon { Texto = "Modificar Cota", Icone = "supcota", Comando = "GMSUPCOTA", Dica = "Modify Point: clique perto de um vértice e informe a nova cota" }, new ItemRibbon { Texto = "Simplificar", Icone = "supsimplif", Comando = "GMSUPSIMPLIFICAR", Dica = "Simplify: rareia os pontos por grade e reconstrói o TIN, preservando o relevo" },
                        new ItemRibbon { Texto = "Agrupar", Icone = "m3dagrupar", Comando = "GM3DAGRUPAR", Dica = "Junta as malhas do Modelo 3D num grupo mantendo as texturas nítidas — seleciona e move como um objeto só" },
                        new ItemRibbon { Texto = "Cortar", Icone = "m3dcortar", Comando = "GM3DCORTAR", Dica = "Corta a malha por um contorno em planta (selecione ou desenhe): extrair o pedaço, manter só o de dentro, ou abrir um buraco" });

            PainelRibbon pan = aba.Painel("Panorâmicas");
            pan.Botao("Fotos +\nNuvem de Pontos", "bubbles", "GMBUBBLES", "Insere a nuvem de pontos do .e57 no desenho e planta as bolhas das fotos panorâmicas nas posições reais. Clique numa bolha para abrir o panorama esférico e medir distância/área — o clique lê a nuvem embutida (métrico).");
            pan.Botao("Abrir\nFoto", "bubbles", "GMFOTO", "Clique numa bolha no desenho para abrir a foto panorâmica dela e medir.");
            pan.Botao("Street\nView", "streetview", "GMSTREETVIEW", "Street View do Google: clique num ponto do desenho e veja a rua em 360° numa janela. A posição e a direção do olhar aparecem no desenho enquanto você navega. Não precisa de chave de API.");
            pan.Botao("Tour Virtual\nLocal", "tour", "GMTOUR", "Tour Virtual Local: aponte a pasta com suas fotos 360° (equirretangulares com GPS). Cada foto vira uma bolha no desenho, ligadas por uma linha de rota; clique numa bolha para ver a foto e navegar entre as vizinhas, no estilo Street View. Tudo local, funciona offline.");

            // With a license, the full tab has eight panels: Licença, then the seven built after
            // it.
            return aba;
        }
        /// <summary>Pesos da estimativa de largura.</summary>
        public sealed class Medidas
        {
            /// <summary>
            /// All weights share the unit returned by textoPx. FatorTexto scales measured text
            /// only, and Fator scales the final total.
            /// </summary>
            public double Icone = 32, FolgaBotao = 10, FolgaPainel = 8, FolgaTitulo = 16, Fator = 1.0, FatorTexto = 1.0;
        }
    }
}
