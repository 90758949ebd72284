/*
 * Collects the constants, lookup arrays and Portuguese notes that the shape builder shows to the
 * user or matches against, and rewires a list of component-type series before families are
 * generated. ConfigureFamilyParameters looks series and items up by name through one
 * ShapeBuilderSet, then attaches resolver, transform and evaluator delegates to them. For the
 * primary, secondary, tertiary and fallback series it first stores the existing resolver on the
 * set and only then installs the set's own Create method, so the set holds state shared by all
 * four and that capture-then-replace order must be kept. Delegates taken from CachedDelegates are
 * created on first use and reused on every later call.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Charting;

internal static partial class ShapeBuilder2
{
	internal static readonly string[] DefaultLabels;

	/// <summary>
	/// Starts with a space so it can be appended straight onto a base name without adding a
	/// separator; RadialGrateSuffix further down follows the same rule.
	/// </summary>
	internal const string RoundGrateSuffix = " (grelha redonda)";

	internal static readonly string[] FittingSizesMm;

	internal static readonly string[] FittingDnList;

	internal static readonly string[] FittingAngleList;

	private static readonly Dictionary<string, Reading> ProfilesByName;

	public const string DerivedDimensionsNote = "medidas derivadas com proporções GENÉRICAS (estimadas, não são de fabricante nem de norma) — confira com o projeto/catálogo.";

	internal static readonly string[] SharedTags;

	internal static readonly string[] AllowedNames;

	internal static readonly string[] FlangeDnList;

	public const string KFactorLabel = "Fator K";

	public const string SewerNormalKey = "esg_sn";

	public const string SocketLabel = "bolsa";

	public const string SleeveLabel = "luva";

	public const string SpigotLabel = "ponta";

	public const string SpigotSocketLabel = "ponta × bolsa";

	public const string SocketWithRingLabel = "bolsa com anel";

	public const string NoSleeveLabel = "sem luva acoplada";

	public const string WithSleeveLabel = "com luva acoplada";

	public const string SleeveOnSpigotPrefix = "Luva na boca ";

	public const string WithRingLabel = "Com anel";

	internal static readonly string[] ConnectorKinds;

	internal static readonly string[] ConnectorOrientations;

	internal static readonly Dictionary<string, string> LabelOverrides;

	/// <summary>
	/// Note for the normal sewer series: the pipe outer diameter is taken equal to DN, and choosing
	/// the option affects only family creation, not pipe type, system, segment or routing; the
	/// reinforced, ochre and storm notes below repeat that last rule.
	/// </summary>
	public const string SewerNormalNote = "Esgoto série normal: medidas ESTIMADAS (proporções genéricas do DN; DE do tubo = DN) — confira com o catálogo. É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento nem roteamento.";

	/// <summary>
	/// Explains the per-instance yes/no parameter whose name is SleeveOnSpigotPrefix followed by
	/// the mouth number N: on places a sleeve with the connector at the sleeve mouth, off leaves a
	/// plain spigot with the connector on the spigot face.
	/// </summary>
	public const string SleeveOnSpigotNote = "Luva acoplada: cada boca de ponta tem o sim/não de instância “Luva na boca N”. Ligado: uma luva simples encaixada na ponta e o conector NA BOCA DA LUVA. Desligado: a luva some e a boca fica com PONTA lisa, conector na face da ponta — encaixa direto na bolsa de outra conexão da linha (o conector da bolsa fica no fundo do encaixe).";

	internal static readonly string[] ProtectedKinds;

	public const string SpigotWithSleeveLabel = "ponta com luva";

	public const double ReferenceLength50 = 50.0;

	internal static readonly string[] CheckValveModes;

	private static readonly string[] sewerTypeKeys;

	private static readonly string[] sewerSizeLabels;

	private static readonly Vector3 Origin;

	internal static readonly string[] EsgotoB14;

	internal static readonly string[] BendAngleLabels;

	internal static readonly Dictionary<string, string> LabelAliases;

	private static readonly double Radius;

	public const string SewerReinforcedKey = "esg_sr";

	internal static readonly string[] KnownNames;

	internal static readonly string[] ExemptKinds;

	internal static readonly string[] ReinforcedSewerModes;

	public const string ReinforcedSewerNote = "Esgoto série reforçada: medidas ESTIMADAS (proporções genéricas do DN, parede e bolsa mais robustas que a série normal; DE do tubo = DN) — confira com o catálogo. É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento nem roteamento.";

	public const string SewerCheckValveNote = "Válvula de retenção de esgoto: fluxo de C1 (entrada) para C2 (saída) — instale com a tampa para cima. A portinhola interna NÃO é modelada (fica implícita no vazio da câmara); a tampa de inspeção é lisa, sem texto. Peça de rede de esgoto (por gravidade): não é válvula de água sob pressão.";

	/// <summary>
	/// Each string key maps to a named pair of doubles, open and closed, so a caller gets both
	/// values from one lookup and reads them by name.
	/// </summary>
	internal static readonly Dictionary<string, (double open, double closed)> MetricsTable;

	public const string SolventAdapterThreadLabel = "adaptador soldável × rosca";

	public const string PressureRegulatorNote = "Registro de pressão com adaptador soldável × rosca: entrada (C1) com bolsa soldável de PVC marrom, saída (C2) com rosca (boca azul). Canopla branca com haste quadrada para o volante (volante/cruzeta não desenhados nesta opção). Medidas estimadas, sem marca.";

	public const string LidClosedLabel = "tampa fechada";

	public const string LidOpenLabel = "tampa aberta";

	public const string SiphonNote = "Caixa sifonada (1.0.180d): corpo cilíndrico curto em PVC branco com degrau na base; aro porta-grelha com friso de encaixe; prolongador opcional (parâmetro de instância “Altura do prolongador”: igual à altura do aro = sem prolongador; maior = tubo do mesmo Ø do corpo, com junta). Entradas na mesma cota, na faixa de cima, com toco curto e bolsa (“Mostrar entrada N”; desligada = furo tampado rente, com anel raso, para abrir na obra). Saída com bolsa e lábio reforçado, um pouco abaixo e do lado oposto à entrada 1. O CONECTOR da entrada continua existindo mesmo desligada (o Revit não tem parâmetro para desligar conector: desmarque a boca ao gerar). Medidas estimadas pelo DN, sem marca.";

	internal const string RadialGrateSuffix = " (grelha radial)";

	public const string SandTrapNote = "Caixa de areia: corpo de concreto com base de aba saliente, degrau no topo e moldura chanfrada (tronco de pirâmide); a MOLDURA tem perfil e posição fixos por tipo (gere o tipo de novo ao mudar medidas). Grelha de barras finas paralelas (some com “Com grelha”). Medidas estimadas, sem marca.";

	public const string WithInternalPartsLabel = "Com peças internas";

	/// <summary>
	/// Tells the user the ring count is height divided by about 500 mm and fixed per type; for
	/// example a 2000 mm height gives 4 rings, and after a height change the type must be generated
	/// again to change the count.
	/// </summary>
	public const string ManholeNote = "Tratamento: anéis de concreto empilhados (número de anéis = altura ÷ ~500 mm, estimado e FIXO POR TIPO: ao mudar a altura, gere o tipo de novo), encaixe macho-fêmea marcado por fora, laje de topo com tampa de visita retangular e tubos de inspeção com cap; tês, tubos, fundo falso e brita aparecem com “Com peças internas” (posições fixas por tipo). Medidas estimadas, sem marca; cálculos e conectores inalterados.";

	public const string TwoInspectionsLabel = "Duas inspeções";

	public const string BellMouthLabel = "Bocal";

	private static readonly string[] cleanoutSizes;

	private static readonly string[] cleanoutTypes;

	private static readonly string[] cleanoutModes;

	private static readonly double[] ArcOffsets;

	internal static readonly Dictionary<string, double[]> BandTable;

	internal static readonly double[] DefaultDimensions;

	internal const string ElbowAngle87Key = "joelho_87";

	public const string JeiOchreKey = "jei_ocre";

	public const string JeiOchreNote = "PVC ocre (JEI, esgoto e pluvial): medidas ESTIMADAS (proporções genéricas do DN, bolsa robusta com anel; DE do tubo = DN; mesma faixa de DN do esgoto) — confira com o catálogo. É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento nem roteamento.";

	internal static readonly string[] JeiOchreSizes;

	internal static readonly string[] JeiOchreTypes;

	public const string BuildingToCollectorLabel = "predial → coletor";

	public const string CollectorToBuildingLabel = "coletor → predial";

	/// <summary>
	/// Composite format string: when passed to string.Format, {0} is filled from the first
	/// argument, and formatting it with no argument throws FormatException.
	/// </summary>
	public const string OutOfRangeWarning = "fora da faixa usual da peça no PVC ocre ({0}) — a peça é gerada com as mesmas proporções estimadas; confira se existe no catálogo.";

	public const string SaddleNote = "Selim: a sela abraça o tubo coletor (o tubo passa; C1 e C2 nas pontas da sela, com o DN do tubo) e a derivação sai a 90° por cima (C3, DN 2). No Revit funciona como um tê (o tubo que passa é dividido em C1/C2). Sela, abraçadeiras e derivação seguem o DN e o DN 2; só a posição das orelhas/parafusos e o perfil da base da derivação são do TIPO.";

	public const string AdapterNote = "Adaptador: o DE do tubo coletor (JEI) é ESTIMADO como DN + 10 mm e o do esgoto predial = DN — confira com o catálogo. O ombro de transição tem o perfil do TIPO.";

	/// <summary>
	/// Both adapter notes state their diameter estimates: collector outer diameter DN + 10 mm, and
	/// ceramic spigot 1.2 × DN + 22 mm; for DN 150 that gives 160 mm for the collector and 202 mm
	/// for the ceramic spigot.
	/// </summary>
	public const string CeramicAdapterNote = "Adaptador cerâmico: o DE da ponta da manilha cerâmica é ESTIMADO (1,2 × DN + 22 mm) e o do coletor DN + 10 mm — confira com a manilha usada. O ombro tem o perfil do TIPO.";

	public const string StormReinforcedKey = "pluv_sr";

	public const string StormReinforcedNote = "PVC pluvial (série reforçada): medidas ESTIMADAS (as mesmas regras e proporções das conexões de esgoto da série reforçada: bolsa robusta com anel; DE do tubo = DN; mesma faixa de DN do esgoto) — confira com o catálogo. É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento nem roteamento.";

	public const string SpigotCheckValveKey = "valvula_retencao_ponta";

	/// <summary>
	/// Same value as ChamferAngle15; SpigotCheckValveNote describes the inclined seal face at this
	/// 15° angle.
	/// </summary>
	public const double SlopeAngleDegrees = 15.0;

	public const string SpigotCheckValveNote = "Válvula de retenção de ponta (pluvial, final de linha): só o conector de entrada (C1); a saída é livre. Portinhola articulada no alto (dobradiça), fechada sobre o anel de vedação da face inclinada (15°) — instale com a dobradiça para cima. Face inclinada, anel, portinhola e dobradiça têm perfil e posição do TIPO (ao mudar o DN, gere o tipo de novo pelo ALVARIX); entrada e corpo seguem o DN. Sem marca. Peça de rede por gravidade: não é válvula de água sob pressão.";

	public const string FixedByTypeLabel = "fixo por tipo";

	public const string HexFixedNote = "Sextavados (porcas e pontas) ficam com o tamanho FIXO POR TIPO (o Revit não liga o perfil ao DN): ao mudar o DN, gere o tipo de novo pelo ALVARIX. O resto da peça acompanha o DN.";

	internal static readonly string[] HexSizeList;

	private static readonly Vector3 UpAxis;

	private static readonly Vector3 DownVector;

	private static readonly Vector3 ForwardVector;

	internal static readonly string[] CoupleFamilyTypes;

	internal static readonly string[] CoupleFamilyNames;

	public const double ChamferAngle15 = 15.0;

	/// <summary>
	/// Upper DN of the four-hole band named in FlangeNote and DuctileFlangeNote: DN 65 still gets 4
	/// holes, while DN 80 falls in the next band with 8.
	/// </summary>
	public const double FourHoleMaxDn = 65.0;

	public const double DnLimit50 = 50.0;

	public const string ThreadedSteelNote = "Aço roscado (1.0.184): medidas ESTIMADAS (proporções genéricas do DN, sem tabela de fabricante) — confira com o catálogo. Rosca estilizada (sem passo real; BSP/NPT não definido). É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento, roteamento nem cálculo.";

	public const string WeldedSpigotNote = "Aço com ponta SOLDA: o friso vem desligado por padrão (religue na aba Partes); a boca é encaixe liso para solda — solda de topo e flange ficam para a 1.0.185.";

	private static readonly string[] BaseLabels;

	private static readonly string[] grooveTypes;

	private static readonly string[] grooveModes;

	public const string GrooveLabel = "ranhurado";

	public const string FlangeLabel = "flange";

	internal static readonly string[] GrooveSizes;

	internal static readonly string[] FlangeSizes;

	internal static readonly string[] FlangeTypes;

	public const string GrooveNote = "Ranhurado (1.0.185): ponta com o DE do tubo e ranhura estilizada perto da face (medidas ESTIMADAS, sem norma de fabricante). O acoplamento é peça separada: “Luva” de aço com ponta ranhurado.";

	public const string FlangeNote = "Flange (1.0.185): disco com face ressaltada e furação ESTIMADOS (sem classe PN/ANSI definida); os furos têm a posição fixa por tipo (4 até o DN 65, 8 acima): ao mudar o DN, gere o tipo de novo pelo ALVARIX.";

	public const string ButtWeldNote = "Solda de topo (1.0.185): ponta lisa com o DE do tubo e chanfro de solda, conector na face. O friso vem desligado por padrão (religue na aba Partes).";

	public const string GrooveCouplingNote = "Acoplamento ranhurado (1.0.185): carcaça bipartida estilizada com 2 parafusos (posição fixa por tipo); os conectores ficam no meio, onde as pontas dos tubos se encontram.";

	public const string SmuKey = "smu";

	public const string StormConduitKey = "pluv_cond";

	public const string SpigotToSpigotKey = "ponta-ponta";

	public const string SocketToSocketKey = "bolsa-bolsa";

	public const string CouplingOnMouthPrefix = "Acoplamento na boca ";

	internal static readonly string[] FirstGroupTypes;

	internal static readonly string[] SecondGroupTypes;

	internal static readonly string[] SmuModes;

	public const double SmuDnStart = 50.0;

	public const double SmuLengthMax = 600.0;

	public const double SmuDnMid = 75.0;

	public const double SmuDnMax = 150.0;

	public const string SmuNote = "Ferro fundido SMU (1.0.186): medidas ESTIMADAS (proporções genéricas do DN, sem tabela de fabricante nem marca) — confira com o catálogo. Só dois tipos: ponta-ponta com acoplamento nas duas pontas ou bolsa-bolsa (ponta-bolsa é só o tubo). É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento, roteamento nem cálculo.";

	public const string SmuCouplingNote = "Acoplamento SMU montado: cada boca tem o sim/não de instância “Acoplamento na boca N” (cinta inox, borracha interna e 2 parafusos). Desligado: o acoplamento some e a boca fica com a ponta lisa (para trocar de ponta, desligue numa boca e ligue na outra). O conector fica na face da ponta (o tubo encosta nela dentro do acoplamento).";

	public const string SmuSocketNote = "SMU bolsa-bolsa: bolsas reforçadas (anéis na boca e na base), conector no fundo da bolsa (fim do encaixe do tubo).";

	public const string StormConduitNote = "Condutor pluvial circular (1.0.186): medidas ESTIMADAS (DE do condutor = DN, sem marca) — confira com o catálogo. O plugin não tem tipo de tubo de condutor: é só a família da conexão. O condutor retangular não entrou (o gerador só tem conector redondo).";

	public const string BoltPositionNote = "Parafusos e caixas de aperto do acoplamento: posição fixa por tipo (o diâmetro e o comprimento acompanham o DN); ao mudar o DN, gere o tipo de novo pelo ALVARIX.";

	private static readonly string[] ductileHoleSizes;

	private static readonly string[] ductileHoleTypes;

	private static readonly string[] ductileBoltSizes;

	private static readonly string[] ductileBoltTypes;

	private static readonly string[] ductileClampSizes;

	private static readonly string[] ductileClampTypes;

	public const string DuctileFlangedKey = "ff_ductil";

	public const string FlangedLabel = "flangeado";

	internal static readonly string[] DuctileSizeList;

	internal static readonly string[] DuctileTypeList;

	internal static readonly string[] DefaultValues;

	public const double DuctileDnMin = 80.0;

	public const double DuctileLengthMax = 1200.0;

	/// <summary>
	/// Matches DuctileFlangeNote: the family always carries 16 holes and switches off the ones a DN
	/// band does not use; DN 250 falls in the up-to-300 band, so 12 holes stay on and 4 are off.
	/// </summary>
	public const int DuctileHoleCount = 16;

	public const string DuctileNote = "Ferro fundido dúctil (1.0.187): medidas ESTIMADAS (proporções genéricas do DN, sem tabela de fabricante nem marca) — confira com o catálogo. Linha separada do SMU, só com bolsa-bolsa ou flangeado. É só uma opção do Criar Família: não muda tipo de tubo, sistema, segmento, roteamento nem cálculo.";

	public const string DuctileSocketNote = "Dúctil bolsa-bolsa: bolsa de junta elástica com colar da gaxeta (o anel de borracha fica dentro, não modelado); conector no fundo da bolsa (fim do encaixe do tubo).";

	public const string DuctileFlangeNote = "Dúctil flangeado: disco com face ressaltada e furação ESTIMADOS (sem classe PN definida; 4 furos até o DN 65, 8 até o 200, 12 até o 300 e 16 acima). A família tem sempre 16 furos (os que sobram ficam desligados); a posição e o Ø dos furos são fixos por tipo — ao mudar o DN, gere o tipo de novo pelo ALVARIX. Conector na face do flange. Sem parafusos.";

	private static readonly string[] StandardKinds;

	private static readonly string[] AlternateKinds;

	public const string MultistagePumpKey = "bomba_multiestagio";

	internal static readonly string[] PumpModeList;

	public const int PumpPortCount = 12;

	public const string PumpRevisionNote = "1.0.188: forma revista (aletas longitudinais, lanterna/voluta/flanges com detalhe). Medidas GENÉRICAS do DN — não é modelo comercial nem tem curva de bomba; os conectores (sucção = entrada na altura do eixo, recalque = saída) e o prefixo BMB_ são os mesmos de antes (o cálculo de Bombas e o motor de pressão não mudam).";

	public const string TankInletNote = "Caixa estilo tanque (1.0.189): as 4 ENTRADAS DE ÁGUA (ET1–ET4, água fria) ficam na FACE LATERAL do corpo, no alto, logo abaixo da borda da cúpula (ET1 na frente; ET2–ET4 ao lado dela, a 30°, −30° e 60°, longe da boia, do extravasor e da saída), horizontais, com adaptador soldável com flange. “Mostrar entrada 1” liga por padrão, 2 a 4 desligadas.";

	public const string MeterLidNote = "Hidrômetro (1.0.189): tampa FECHADA por padrão; na opção “tampa aberta” ela fica em pé, presa na dobradiça da borda do aro (orelhas no aro e aba na tampa), sem folga.";

	public const string ChlorinatorNote = "Clorador (1.0.189): entrada E1 na ponta da união de baixo (−X); saída S1 na ponta da união lateral no alto do corpo (+X), apontando para fora. Uniões e bocais proporcionais ao DN; a altura da saída é medida do tipo (estimada).";

	public const string HorizontalBoilerNote = "Boiler horizontal (1.0.189): em CADA tampa lateral, 1 entrada de água fria EMBAIXO e 1 saída de água quente EM CIMA (AF e AQ2 na tampa esquerda; AF2 e AQ na tampa direita) — 4 ligações; use as que precisar. O VOLUME continua definindo o tamanho; corpo, tampas e pés com perfil/posição do tipo. Medidas estimadas, sem marca.";

	internal static readonly string[] BoilerSizes;

	internal static readonly string[] BoilerTypes;

	public const string PumpGenericNote = "1.0.190: formato GENÉRICO de bomba (sem marca, não é modelo comercial, sem curva de bomba). Medidas ESTIMADAS pelo DN — confira com o catálogo do fabricante escolhido. Prefixo BMB_, categoria atual (Acessórios do tubo) e conectores Suc (entrada) / R (saída): o cálculo de Bombas e o motor de pressão não mudam.";

	public const string PositiveDisplacementNote = "1.0.190 — PARA REVISÃO DO FULANO: bomba de deslocamento positivo/especial incluída só como forma genérica (a vazão quase não depende da pressão; não use curva de centrífuga). Confirme se o formato fica na biblioteca.";

	internal static readonly string[] BoosterSizes;

	public const string BoosterNote = "1.0.191: formato GENÉRICO de pressurizador/booster (sem marca, não é modelo comercial, sem curva de bomba). Medidas ESTIMADAS pelo DN — confira com o catálogo do fabricante escolhido. Prefixo BMB_, categoria atual (Acessórios do tubo) e conectores Suc (entrada) / R (saída): o cálculo de Bombas e o motor de pressão não mudam.";

	public const string PumpSkidKey = "skid_bombas";

	public const string SparePumpLabel = "Bomba reserva";

	public const string PressureVesselLabel = "Vaso de pressão";

	public const string ControlPanelLabel = "Quadro de comando";

	public const string PressureSwitchLabel = "Pressostato";

	public const string DischargeGaugeLabel = "Manômetro do recalque";

	public const string SuctionGaugeLabel = "Manômetro da sucção";

	internal static readonly string[] SkidSizes;

	internal static readonly string[] ModeNames;

	public const int SkidPortCount = 6;

	public const string SkidNote = "1.0.192: MONTADOR DE SKID genérico — só geometria, só no Criar Família. SEM ligação com o Laboratório de Bombas, o cálculo de Bombas ou outra ferramenta: prefixo SKD_ (não BMB_) e conectores BS/BR (não Suc/R), para o cálculo de pressão não tratar o skid como bomba. Bombas genéricas (sem marca, sem curva); medidas ESTIMADAS pelo DN; ramais com o mesmo DN do barrilete (simplificação) — confira com o projeto.";

	private static readonly string[] matchTokens;

	public const string PowerCableLabel = "Cabo de alimentação";

	public const string GeneralEquipmentKey = "equipamentos_geral";

	internal static readonly List<string> CategoryList;

	public const string FixedPositionLabel = "posição fixa por tipo";

	public const string OffAxisPartsNote = "Partes fora do eixo da peça ficam na POSIÇÃO do tipo (o Revit não move o eixo de uma extrusão): ao mudar o DN elas crescem no lugar; para reposicionar, gere o tipo de novo pelo ALVARIX.";

	internal static readonly string[] BendSizes;

	public const string BendArcLabel = "arco do tipo";

	public const string BendNote = "Curva: o ARCO (raio e Ø) fica fixo por tipo (o Revit não liga uma revolução ao DN). Os trechos retos e as bolsas acompanham o DN e continuam encostados no arco; para refazer o arco no DN novo, gere o tipo de novo pelo ALVARIX.";

	internal static readonly string[] FunnelSizes;

	internal static readonly string[] FunnelTypes;

	internal static readonly string[] FunnelModes;

	public const string TypeProfileLabel = "perfil do tipo";

	public const string FunnelProfileNote = "O PERFIL do funil/cúpula (cone ou revolução) fica fixo por tipo (o Revit não liga um perfil ao DN): aba, encaixe e passagem acompanham o DN e continuam encostados nele; para refazer o perfil no DN novo, gere o tipo de novo pelo ALVARIX.";

	internal static readonly string[] DetailSizes;

	internal static readonly string[] DetailTypes;

	public const string DetailNote = "Detalhes (sapata, cinta, juntas dos anéis, aberturas de inspeção, tampão) com medidas ESTIMADAS (proporções genéricas, não são de fabricante nem de norma); a posição das aberturas de inspeção e dos furos fica fixa por tipo.";

	internal static readonly string[] InspectionSizes;

	internal static readonly string[] InspectionTypes;

	private static readonly CultureInfo InvariantCulture;

	public const string EstimatedLabel = "estimada";

	public const string UserTableLabel = "tabela do usuário";

	public const string EditedLabel = "editada";

	public const string EstimatedMeasuresNote = "medidas estimadas — confira com o catálogo";

	/// <summary>
	/// Not readonly, unlike most fields here: it is static state shared by the whole class, so
	/// every reader gets whatever value was last assigned.
	/// </summary>
	internal static string CurrentFamilyName;

	private static readonly string[] AlternateKeys;

	private static readonly string[] StandardKeys;

	private static readonly string[] DefaultLabels2;

	private static readonly string[] AltLabels;

	private const string metalFittingLabel = "Metal (latão/bronze, rosca ou solda)";

	private const string pvcFittingLabel = "PVC (rosca ou solda simples)";

	/// <summary>
	/// Also mutable and static; the list can be reassigned as well as changed, and every member of
	/// the class sees the same instance.
	/// </summary>
	private static List<ComponentType> generatedFamilies;

	internal static readonly string[] FittingKindList;

	public const string AlvarixFormulaLabel = "ALVARIX Fórmulas do DN";

	internal static readonly string[] ForcedKeys;

	internal static readonly string[] FormulaTypes;

	public const string NoConnectorsNote = "Sem conectores (alvenaria/concreto, poço de visita e tratamento): as bocas ficam só como furos na parede e o tubo chega na face da caixa. No Inclinar rede e no Subir/Baixar rede, clique no tubo de saída. Se precisar de um conector, marque-o na aba Conectores (e a boca na aba Partes).";

	private static readonly double[] BaseRotation;

	/// <summary>
	/// Tuple elements are unnamed, so readers reach the string, double, bool and string through
	/// Item1 to Item4, in that order.
	/// </summary>
	internal static readonly (string, double, bool, string)[] DefaultParameters;

	internal static readonly LabelSource[] FamilyDefinitions;

	private static readonly string[] primaryTags;

	private static readonly string[] secondaryTags;

	private static readonly HashSet<string> excludedCodes;

	/// <summary>
	/// Named tuple elements let readers use nome and params_ directly instead of Item1 and Item2.
	/// </summary>
	internal static readonly List<(string nome, string params_)> AliasPatterns;

	private static readonly HashSet<string> excludedKeys;

	private static readonly string[] fallbackTags;

	/// <summary>
	/// States that the generic family name leaves out the words the pressure calculation uses to
	/// detect a reservoir; PressureCalcTankNote gives the opposite rule, that RESERV or CAIXA D
	/// must stay in the name for the reservoir to be recognised.
	/// </summary>
	private const string GenericTankNote = "Família genérica: forma e medidas são PROPORÇÕES do DN (não é modelo de fabricante). O volume vem do cálculo/projeto ou do catálogo — ajuste as medidas. Nome sem “tanque”/“reservatório”/“caixa d…” de propósito: assim o cálculo de pressão não a trata como reservatório.";

	private const string PressureCalcTankNote = "Família genérica: forma e medidas são PROPORÇÕES do DN (não é modelo de fabricante) — ajuste ao volume do projeto/catálogo. O cálculo de pressão reconhece o reservatório pelo nome (“RESERV”/“CAIXA D”): mantenha esse termo no nome. Extravasor e limpeza saem como sistema pluvial.";

	private static readonly Dictionary<string, string> LabelOverrides2;

	private const string GenericPartNote = "Peça genérica: forma e medidas são PROPORÇÕES do DN (não é modelo de fabricante) — confira com o catálogo.";

	private const string GenericStormPartNote = "Peça pluvial genérica: forma e medidas são PROPORÇÕES do DN da descida (não é modelo de fabricante) — confira com o catálogo.";

	/// <summary>
	/// Changes the series in types in place. It looks each series up by name and attaches
	/// delegates, wraps the primary, secondary, tertiary and fallback resolvers, and wraps every
	/// non-null fallback evaluator. It adds one extra series when none satisfies PartIsKindA.
	/// Lookups are used with no null check, so each named series and each item looked up by id must
	/// already be present in types.
	/// </summary>
	private static void ConfigureFamilyParameters(List<ComponentType> types)
	{
		// One set serves every wrapped series: the resolvers and evaluators captured below are
		// stored on it, and its Create and Measure methods are what take their place.
		ShapeBuilderSet builders = new ShapeBuilderSet();
		// Series is set to the caller's list, and the extra series built at the end is added
		// through builders.Series.
		builders.Series = types;
		builders.FindSeriesByName(Strings.ZO()).Resolver = BuildWheel;
		// The ?? pattern creates the delegate only when the cached field is null and stores it in
		// CachedDelegates, so later calls reuse that one instance instead of allocating a new one.
		builders.FindSeriesByName(Strings.ZO()).FindById(Strings.bAQ()).Transform = CachedDelegates.ScaleHeavyFunc ?? (CachedDelegates.ScaleHeavyFunc = new Func<double, double>(CachedDelegates.Instance.ScaleHeavy));
		// The same item receives both a transform and an evaluator, so the lookup is done once and
		// kept in a local.
		ColumnFormula formula = builders.FindSeriesByName(Strings.BqU()).FindById(Strings.bAq());
		formula.Transform = CachedDelegates.ScaleLightFunc ?? (CachedDelegates.ScaleLightFunc = new Func<double, double>(CachedDelegates.Instance.ScaleLight));
		formula.Evaluator = CachedDelegates.ComputeBaseRangeFunc ?? (CachedDelegates.ComputeBaseRangeFunc = new Func<EvaluationContext, double>(CachedDelegates.Instance.ComputeBaseRange));
		ComponentType bodyType = builders.FindSeriesByName(Strings.bAR());
		bodyType.Resolver = BuildBodyParts;
		// Two default keys; the secondary and tertiary series further down get the same pair.
		bodyType.DefaultKeys = new string[2]
		{
			Strings.yx(),
			Strings.Bmm()
		};
		// The labeled series is added only when no item with this id exists, which keeps this
		// series from gaining a duplicate.
		if (bodyType.FindById(Strings.bAr()) == null)
		{
			bodyType.Items.Add(CreateLabeledSeries(Strings.q(), false));
		}
		// Capture then replace: the series' current resolver is copied to builders.BuildPrimary
		// before CreatePrimary takes its place. Swapping the two lines would store CreatePrimary
		// in BuildPrimary and lose the original resolver for good.
		ComponentType primaryType = builders.FindSeriesByName(Strings.bAS());
		builders.BuildPrimary = primaryType.Resolver;
		primaryType.Resolver = builders.CreatePrimary;
		// Same capture-then-replace order as the primary series, with the previous resolver kept
		// in BuildSecondary.
		ComponentType secondaryType = builders.FindSeriesByName(Strings.zF());
		builders.BuildSecondary = secondaryType.Resolver;
		secondaryType.Resolver = builders.CreateSecondary;
		secondaryType.DefaultKeys = new string[2]
		{
			Strings.yx(),
			Strings.Bmm()
		};
		if (secondaryType.FindById(Strings.bAr()) == null)
		{
			secondaryType.Items.Add(CreateLabeledSeries(Strings.q(), false));
		}
		// Same order again; the previous resolver is kept in BuildTertiary before CreateTertiary
		// replaces it.
		ComponentType tertiaryType = builders.FindSeriesByName(Strings.bAs());
		builders.BuildTertiary = tertiaryType.Resolver;
		tertiaryType.Resolver = builders.CreateTertiary;
		tertiaryType.DefaultKeys = new string[2]
		{
			Strings.yx(),
			Strings.Bmm()
		};
		if (tertiaryType.FindById(Strings.bAr()) == null)
		{
			tertiaryType.Items.Add(CreateLabeledSeries(Strings.q(), false));
		}
		// The tertiary item is held on the set as Curve so that its evaluator can be redirected
		// while the old one is still reachable.
		builders.Curve = tertiaryType.FindById(Strings.asr());
		// Keeps the item's current evaluator as Sizer, or MeasureCurve when the item has none, so
		// Sizer is never left null. This has to run before the next line, which overwrites the
		// evaluator with MeasureSize.
		builders.Sizer = builders.Curve.Evaluator ?? new Func<EvaluationContext, double>(builders.MeasureCurve);
		builders.Curve.Evaluator = builders.MeasureSize;
		ComponentType fallbackType = builders.FindSeriesByName(Strings.bAT());
		// The fallback resolver is captured here, before CreateFallback replaces it a few lines
		// below.
		builders.Fallback = fallbackType.Resolver;
		// Keeps every original option and appends a copy of each one that passes
		// NotContainsSeparator, mapped through AppendSeparator. With four options of which three
		// pass, the array grows to seven. ToArray runs before the assignment, so the query reads
		// the original array.
		fallbackType.EmptyOptions = fallbackType.EmptyOptions.Concat(fallbackType.EmptyOptions
			.Where(CachedDelegates.NotContainsSeparatorFunc ?? (CachedDelegates.NotContainsSeparatorFunc = new Func<string, bool>(CachedDelegates.Instance.NotContainsSeparator)))
			.Select(CachedDelegates.AppendSeparatorFunc ?? (CachedDelegates.AppendSeparatorFunc = new Func<string, string>(CachedDelegates.Instance.AppendSeparator)))).ToArray();
		fallbackType.Resolver = builders.CreateFallback;
		// Each item that has an evaluator gets its own InnerProjector holding the previous
		// delegate, and the item then points at projector.ComputeInner. Items whose evaluator is
		// null are left as they are, so nothing wraps a missing delegate.
		foreach (ColumnFormula item in fallbackType.Items)
		{
			if (item.Evaluator != null)
			{
				InnerProjector projector = new InnerProjector();
				projector.Inner = item.Evaluator;
				item.Evaluator = projector.ComputeInner;
			}
		}
		// The fallback item is looked up by id with no null check, so it must exist before its
		// template is set.
		fallbackType.FindById(Strings.bAt()).Template = Strings.bAU();
		// Assigned directly, with no capture of the earlier resolver, unlike the four wrapped
		// series above.
		builders.FindSeriesByName(Strings.bAu()).Resolver = BuildWindows;
		// The extra series is built only when no existing series satisfies PartIsKindA, so this
		// call adds it at most once.
		if (!builders.Series.Any(CachedDelegates.PartIsKindAFunc ?? (CachedDelegates.PartIsKindAFunc = new Func<ComponentType, bool>(CachedDelegates.Instance.PartIsKindA))))
		{
			List<ComponentType> series = builders.Series;
			ComponentType y = new ComponentType();
			y.Identifier = Strings.bAV();
			y.DefaultKeys = new string[1]
			{
				Strings.Bmm()
			};
			y.DefaultValue = Strings.bAv();
			y.Title = Strings.bAW();
			y.Group = Strings.BUy();
			y.Summary = Strings.q();
			y.Unit = Strings.BOq();
			// The new series shares primaryType's options provider rather than getting one of its
			// own; that provider is not changed anywhere in this method.
			y.DefaultOptionsProvider = primaryType.DefaultOptionsProvider;
			y.EmptyOptions = new string[1]
			{
				Strings.BnV()
			};
			// Eleven items are added in this order: a scaled series with the arguments 1.9 and
			// 30.0, then the base, offset and total series, then six series from CreateSeries,
			// each with its own scale delegate, and last a labeled series.
			y.Items.Add(CreateScaledSeries(1.9, 30.0));
			y.Items.Add(CreateBaseSeries());
			y.Items.Add(CreateOffsetSeries());
			y.Items.Add(CreateTotalSeries());
			y.Items.Add(CreateSeries(Strings.bAw(), Strings.bAX(), CachedDelegates.ScaleMediumFunc ?? (CachedDelegates.ScaleMediumFunc = new Func<double, double>(CachedDelegates.Instance.ScaleMedium)), Strings.q()));
			y.Items.Add(CreateSeries(Strings.bAx(), Strings.bAY(), CachedDelegates.ScaleMediumLowFunc ?? (CachedDelegates.ScaleMediumLowFunc = new Func<double, double>(CachedDelegates.Instance.ScaleMediumLow)), Strings.q()));
			y.Items.Add(CreateSeries(Strings.bAy(), Strings.bAZ(), CachedDelegates.ScaleSmallFunc ?? (CachedDelegates.ScaleSmallFunc = new Func<double, double>(CachedDelegates.Instance.ScaleSmall)), Strings.q()));
			y.Items.Add(CreateSeries(Strings.bAz(), Strings.baA(), CachedDelegates.ScaleWideFunc ?? (CachedDelegates.ScaleWideFunc = new Func<double, double>(CachedDelegates.Instance.ScaleWide)), Strings.q()));
			y.Items.Add(CreateSeries(Strings.baa(), Strings.baB(), CachedDelegates.ScaleTightFunc ?? (CachedDelegates.ScaleTightFunc = new Func<double, double>(CachedDelegates.Instance.ScaleTight)), Strings.q()));
			y.Items.Add(CreateSeries(Strings.bab(), Strings.baC(), CachedDelegates.ScaleMinimalFunc ?? (CachedDelegates.ScaleMinimalFunc = new Func<double, double>(CachedDelegates.Instance.ScaleMinimal)), Strings.q()));
			y.Items.Add(CreateLabeledSeries(Strings.q(), false));
			// BuildHood resolves the new series, and series.Add appends it to the list held by
			// builders.Series, which was set from types at the start.
			y.Resolver = BuildHood;
			series.Add(y);
		}
	}
}
