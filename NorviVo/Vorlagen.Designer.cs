namespace NorviVo
{
    /// <summary>
    /// Strongly typed access to the pictures in Vorlagen.resx (step markers of the contract
    /// dialog; blank placeholders).
    /// </summary>
    internal class Vorlagen
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("NorviVo.Vorlagen", typeof(Vorlagen).Assembly);
                }
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap next
        {
            get
            {
                return (System.Drawing.Bitmap)ResourceManager.GetObject("next");
            }
        }

        internal static System.Drawing.Bitmap done
        {
            get
            {
                return (System.Drawing.Bitmap)ResourceManager.GetObject("done");
            }
        }
    }
}
