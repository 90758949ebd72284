using System.Collections.Generic;

namespace Hydraulics
{
    /// Lista padrão do checklist hidráulico (grupo, item), na ordem em que entra na tabela.
    internal static class DefaultItems
    {
        /// <summary>
        /// Items come out in list order, and entries of one group are adjacent only because they
        /// are written together here; nothing sorts or groups them. The getter returns the same
        /// list instance every time, typed as IEnumerable, which exposes no Add or Remove.
        /// </summary>
        public static IEnumerable<(string Grupo, string Item)> Pairs { get; } = new List<(string Grupo, string Item)>
        {
            ("Água fria", "Reservatório dimensionado para o consumo diário e a reserva de incêndio"),
            ("Água fria", "Pressão mínima nos pontos de utilização atendida"),
            ("Água fria", "Velocidades dentro dos limites da norma"),
            ("Água fria", "Registros de fechamento em cada ambiente"),
            ("Água fria", "Barrilete e colunas identificados"),
            ("Água quente", "Aquecedor e tubulação de água quente com material adequado"),
            ("Água quente", "Isolamento térmico das tubulações"),
            ("Esgoto", "Declividades mínimas dos ramais e subcoletores"),
            ("Esgoto", "Tubos de ventilação nas colunas e ramais"),
            ("Esgoto", "Caixas de inspeção e de gordura posicionadas"),
            ("Esgoto", "Desconectores nos ralos e aparelhos"),
            ("Águas pluviais", "Calhas e condutores dimensionados para a intensidade de chuva"),
            ("Águas pluviais", "Descida dos condutores até a rede ou reservatório"),
            ("Bombas", "Altura manométrica e potência da bomba conferidas"),
            ("Bombas", "NPSH disponível maior que o requerido"),
            ("Documentação", "Tabelas de materiais geradas"),
            ("Documentação", "Memorial descritivo e de cálculo anexado"),
            ("Documentação", "Compatibilização com estrutura e arquitetura feita"),
        };
    }
}
