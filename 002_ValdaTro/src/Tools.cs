/*
 * Builds numeric identifiers that end in a Luhn check digit. GenId takes the milliseconds elapsed
 * since a fixed base day and keeps their last ten digits. It writes those digits twice and appends
 * the LuhnCislo of the ten digits, giving 21 characters. PatientPresenceRequest only holds two
 * flags.
 */
using System;

namespace ValdaTro
{
    public class PatientPresenceRequest
    {
        public bool requirePin;
        public bool requireConfirmation;
    }

    internal class Tools
    {
        // analogously to IS_API generateID ()
        public static string GenId(int day = 1)
        {
            // day is a day of the base month; a day that month lacks makes the DateTime
            // constructor throw ArgumentOutOfRangeException. A later day gives a smaller elapsed
            // count.
            var baseDate = new DateTime(2012, 3, day);
            var elapsedMilliseconds = Convert.ToInt64((DateTime.Now - baseDate).TotalMilliseconds);
            var t = elapsedMilliseconds.ToString();

            var x = 1; // checksum, init to error value
            // Keeps the last ten digits, e.g. elapsed "378912345678" gives id "8912345678"; the
            // substring is already ten characters long.
            var id = t.Substring(t.Length - 10, 10).PadLeft(10, '0');
            x = LuhnCislo(id);

            // The check digit covers the ten digits only, e.g. "8912345678" + "8912345678" +
            // check.
            return id + id + Convert.ToString(x);
        }

        /// <summary>
        /// -1 ak nejde vypocitat 
        /// inak kontrolna cislica podla Luhnovho algoritmu
        /// </summary>
        /// <param name="vstupneCislo"></param>
        /// <returns></returns>
        public static int LuhnCislo(string vstupneCislo)
        {
            // Stays -1 for null or blank input and for any character that does not parse as a
            // digit.
            int vysledneCislo = -1;

            if (string.IsNullOrWhiteSpace(vstupneCislo))
                return vysledneCislo;

            //pomocne premenne a pole pre vypis
            int pSucet = 0;
            int[] pLuhnovePole;

            // The first pass validates each character and sums every digit at face value.
            for (int i = 0; i < vstupneCislo.Length; i++)
            {
                int out_limit = -1;
                if (!Int32.TryParse(vstupneCislo.Substring(i, 1), out out_limit))
                    return vysledneCislo;
                pSucet += out_limit;
            }

            //výpočet podla Luhna
            pLuhnovePole = new int[] { 0, 1, 2, 3, 4, -4, -3, -2, -1, 0 };
            // From the rightmost digit, every second digit gets its table value added, which
            // equals (digit sum of 2d) − d, so these digits count as doubled. For example, 7
            // doubles to 14 with digit sum 5, and 7 + (−2) = 5.
            for (int i = vstupneCislo.Length - 1; i >= 0; i = i - 2)
            {
                int index = Int32.Parse(vstupneCislo.Substring(i, 1));
                int hodnota = pLuhnovePole[index];
                pSucet += hodnota;
            }

            // Example "12": the face sum 3 plus the correction 2 for the last digit gives 5, and
            // 10 − 5 = 5. A sum divisible by 10 gives 10, which becomes 0 below.
            vysledneCislo = pSucet % 10;
            vysledneCislo = 10 - vysledneCislo;

            if (vysledneCislo == 10)
            {
                vysledneCislo = 0;
            }

            return vysledneCislo;
        }
    }
}
