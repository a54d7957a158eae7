/*
 * Entry point that passes a new UstaRotaSektoru and the arguments to Baslat.Calistir and returns
 * its result as the exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace UstaRota
{
    public static class Giris
    {
        [STAThread]
        public static int Main(string[] args)
        {
            return Baslat.Calistir(new UstaRotaSektoru(), args);
        }
    }
}
