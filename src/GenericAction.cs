namespace WelleZo
{
    public class GenericAction
    {
        /// <summary>
        /// The combo box text and the key actions are matched by; empty, never null, until set.
        /// </summary>
        public string propDisplayString { get; set; } = "";

        public GenericAction()
        {
        }
    }
}
