namespace ALVARIX.Norralin.Pressao
{
    /// <summary>One input of the pressure calculation: its position, label, kind and default value.</summary>
    public class PressureInput
    {
        public int Index;

        public string Label;

        public TipoEntrada Kind;

        /// <summary>The default value, as text.</summary>
        public string Name;

        public bool IsRequired;

        public bool IsReadOnly;
    }
}
