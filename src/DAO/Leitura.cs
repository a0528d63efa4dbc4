/*
 * Converts database values for the DAO readers: null and DBNull give 0, anything else goes through
 * Convert, so a non-numeric value still throws.
 */
using System;

namespace DAO
{
    // Valores lidos do banco: NULL vira 0.
    internal static class Leitura
    {
        internal static int Int(object valor)
        {
            return valor == null || valor == DBNull.Value ? 0 : Convert.ToInt32(valor);
        }

        internal static decimal Dec(object valor)
        {
            return valor == null || valor == DBNull.Value ? 0 : Convert.ToDecimal(valor);
        }
    }
}
