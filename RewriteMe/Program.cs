/*
 * Builds one ReplaceMyBaseClass, whose constructor calls WhatClassAmI through its base, then waits
 * for input.
 */
using System;

namespace RewriteMe
{
    class Program
    {
        static void Main(string[] args)
        {
            ReplaceMyBaseClass injectMyBaseClass = new ReplaceMyBaseClass();
            // Blocks until Enter so the console output stays visible.
            Console.ReadLine();
        }
    }

    public class ReplaceMeBaseClass
    {
        protected void WhatClassAmI()
        {
            Console.WriteLine("ReplaceMeBaseClass");
        }
    }

    public class ReplaceMyBaseClass : InjectMe.BaseClassReplaced
    {
        public int InjectedInt32;

        public ReplaceMyBaseClass()
            : base()
        {
            // This resolves through InjectMe.BaseClassReplaced, not ReplaceMeBaseClass.
            WhatClassAmI();
        }
    }
}
