/*
 * A marker attribute whose string argument is accepted but never stored.
 */
using System;



namespace APIConnector { 
    public class ChoicesFromAttribute : Attribute
    {
        public ChoicesFromAttribute(string v)
        {
        }
    }
}
