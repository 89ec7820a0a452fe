/*
 * Defines the patient summary model that PatientSummaryParser fills from three service responses,
 * plus small record types for vital signs, contracted doctor and insurance. All values, dates
 * included, are kept as strings exactly as read from XML, with no type conversion. The parsers
 * append to the shared lists and to Chyby. Each parser sets its own loaded flag only after its
 * whole parse succeeds, so a caller can tell an empty section from one that failed.
 */
using System;
using System.Collections.Generic;

namespace ValdaTro
{
    /// <summary>
    /// Vitálna hodnota pacienta (krvný tlak, pulz, telesná teplota).
    /// </summary>
    public class VitalnaHodnota
    {
        public string Typ { get; set; }
        /// <summary>
        /// ParseSumar writes blood pressure here as systolic and diastolic joined with a slash; for
        /// example, 120 and 80 become 120/80.
        /// </summary>
        public string Hodnota { get; set; }
        public string Jednotka { get; set; }
        public string DatumMerania { get; set; }
    }

    /// <summary>
    /// Model pre zmluvného lekára.
    /// </summary>
    public class ZmluvnyLekar
    {
        public string IdZPr { get; set; }
        public string Meno { get; set; }
        public string PlatnostOd { get; set; }
        public string PlatnostDo { get; set; }
    }

    /// <summary>
    /// Model pre zdravotné poistenie.
    /// </summary>
    public class ZdravotnePoistenie
    {
        public string KodPoistovne { get; set; }
        public string NazovPoistovne { get; set; }
        public string PlatnostOd { get; set; }
        public string PlatnostDo { get; set; }
    }

    /// <summary>
    /// Model pre pacientský sumár - všetky údaje o pacientovi.
    /// </summary>
    public class PatientSummaryData
    {
        /// <summary>
        /// All lists are created up front so the parsers can Add without null checks. Poistenie and
        /// ZmluvnyLekar stay null unless the contact response contains the matching nodes.
        /// </summary>
        public PatientSummaryData()
        {
            KontaktneOsoby = new List<KontaktnaOsoba>();
            Diagnozy = new List<Diagnoza>();
            Alergie = new List<Alergia>();
            ZdravotnePomocky = new List<ZdravotnaPomocka>();
            VitalneHodnoty = new List<VitalnaHodnota>();
            Chyby = new List<string>();
        }

        // ========== Základné údaje ==========
        public string JruzId { get; set; }
        public string RodneCislo { get; set; }
        public string Meno { get; set; }
        public string Priezvisko { get; set; }
        public string DatumNarodenia { get; set; }
        public string MiestoNarodenia { get; set; }
        public string Pohlavie { get; set; }
        public string RodinnyStav { get; set; }
        public string Narodnost { get; set; }

        // ========== Adresa ==========
        public string AdresaUlica { get; set; }
        public string AdresaMesto { get; set; }
        public string AdresaPsc { get; set; }
        public string AdresaKrajina { get; set; }

        // ========== Kontakt ==========
        public string Telefon { get; set; }
        public string Email { get; set; }
        public List<KontaktnaOsoba> KontaktneOsoby { get; set; }

        // ========== Poistenie ==========
        public ZdravotnePoistenie Poistenie { get; set; }
        public ZmluvnyLekar ZmluvnyLekar { get; set; }

        // ========== Zdravotný sumár ==========
        public List<Diagnoza> Diagnozy { get; set; }
        public List<Alergia> Alergie { get; set; }
        public List<ZdravotnaPomocka> ZdravotnePomocky { get; set; }
        public List<VitalnaHodnota> VitalneHodnoty { get; set; }

        // ========== Emergentné údaje ==========
        public string KrvnaSkupina { get; set; }
        public string EmergentneUdaje { get; set; }
        /// <summary>
        /// Raw EDS response text, stored by ParseEDS before parsing, so it is present even when the
        /// XML fails to load.
        /// </summary>
        public string EmergentneUdajeXml { get; set; }

        // ========== Metadáta ==========
        public DateTime DatumNacitania { get; set; }
        /// <summary>
        /// Collects one human-readable message for each empty response or parse exception; nothing
        /// here clears it.
        /// </summary>
        public List<string> Chyby { get; set; }

        /// <summary>
        /// Indikuje či boli údaje reálne načítané zo systému.
        /// </summary>
        public bool KontaktneUdajeNacitane { get; set; }
        /// <summary>
        /// Like KontaktneUdajeNacitane, this is set true by ParseSumar only after its parse
        /// completes without an exception. Partially filled data from a failed parse leaves it
        /// false.
        /// </summary>
        public bool ZdravotnysumarNacitany { get; set; }
        public bool EdsNacitane { get; set; }
    }
}
