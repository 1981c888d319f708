/*
 * Throws an exception carrying the first argument and prints ClTrataErro's answer for it.
 */
using System;
using TRATAERRO_NET_CS;

class Programa
{
    static void Main(string[] args)
    {
        try { throw new Exception(args[0]); }
        catch (Exception Erro) { Console.WriteLine(new ClTrataErro().Main(Erro, "Exemplo", "INSERT INTO Cliente (Id) VALUES (1)")); }
    }
}
