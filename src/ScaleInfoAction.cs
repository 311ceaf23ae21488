/*
 * A GenericAction that carries one scale value, stored in a private field behind propdblScale and
 * zero until set.
 */
namespace WelleZo
{
    public class ScaleInfoAction : GenericAction
    {
        double dblScale;

        public ScaleInfoAction() : base()
        {

        }
        public double propdblScale 
        {
            get
            { return dblScale; }
            set
            { dblScale = value; }

        }


    }
}
