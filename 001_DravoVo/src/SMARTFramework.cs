/*
 * getInstance builds one shared SMARTFramework on its first call and returns that same object
 * afterwards; the class holds no other state or behaviour.
 */
using DravoVo.Utils;

namespace DravoVo
{
    public class SMARTFramework
    {
        // Singleton pattern and initialization
        private static SMARTFramework _singleton;

        public static SMARTFramework getInstance()
        {
            if (null == _singleton)
            {
                _singleton = new SMARTFramework();
            }

            return _singleton;
        }

        public SMARTFramework()
        {
        }
    }
}
