/*
 * Plain data holders for a patient summary: KontaktnaOsoba, Diagnoza, Alergia and ZdravotnaPomocka
 * carry no logic. Every date is kept as a string, so nothing here parses or checks a date format.
 * Diagnoza.JeAktivna is the only member that is not a string.
 */
namespace ValdaTro
{
    public class KontaktnaOsoba
    {
        public string Meno { get; set; }
        public string Priezvisko { get; set; }
        public string Telefon { get; set; }
        public string Email { get; set; }
        public string Vztah { get; set; }
        public string Adresa { get; set; }
    }

    public class Diagnoza
    {
        public string Kod { get; set; }
        public string Nazov { get; set; }
        public string DatumZistenia { get; set; }
        public bool JeAktivna { get; set; }
    }

    public class Alergia
    {
        public string Typ { get; set; }
        public string Nazov { get; set; }
        public string Reakcia { get; set; }
        public string Zavaznost { get; set; }
        public string DatumZistenia { get; set; }
    }

    public class ZdravotnaPomocka
    {
        public string Nazov { get; set; }
        public string Typ { get; set; }
        public string DatumNasadenia { get; set; }
    }
}
