/*
 * EventArgs subclass carrying a success flag and a result string, nothing more.
 */
using System;

namespace ACBrConfig
{
    public class RetornoEventArgs : EventArgs
    {
        public bool Sucesso { get; set; }
        public string Retorno { get; set; }
    }
}
