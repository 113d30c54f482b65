/*
 * Provides a protected method that writes the fixed text "BaseClassReplaced" to the console.
 */
using System;

namespace InjectMe
{
    public class BaseClassReplaced
    {
        protected void WhatClassAmI()
        {
            Console.WriteLine("BaseClassReplaced");
        }
    }
}
