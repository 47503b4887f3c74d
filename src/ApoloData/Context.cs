/*
 * Inherits MelroraData.Context and turns off Entity Framework's database initializer for this
 * subclass.
 */
using System.Data.Entity;

namespace ApoloData
{
    public class Context : MelroraData.Context
    {
        static Context()
        {
            Database.SetInitializer<Context>(null);
        }
    }
}
