/*
 * Reads XML responses from three patient summary services into a shared PatientSummaryData. Each
 * public Parse method loads the text through SafeLoadXml, then locates elements by local name
 * only, so namespace prefixes never matter. Text is copied out through small helpers that return
 * an empty string instead of throwing. An empty response or any exception during parsing becomes a
 * message in data.Chyby, and the section's loaded flag is set only when the whole method finishes.
 * Apart from Chyby, the three methods write to different fields and can be called in any order on
 * the same object.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using NLog;

namespace ValdaTro
{
    /// <summary>
    /// Parser pre XML odpovede z pacientskych sumárových služieb.
    /// </summary>
    public static class PatientSummaryParser
    {
        /// <summary>
        /// Shared NLog logger: helper lookup failures go to Trace, and whole-section parse failures
        /// go to Error.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region XML Safety

        /// <summary>
        /// Vytvorí bezpečný XmlDocument s vypnutýmResolverom (ochrana pred XXE).
        /// </summary>
        private static XmlDocument SafeLoadXml(string xml)
        {
            // The resolver is cleared on both the document and the reader settings, and
            // DtdProcessing.Prohibit makes any DOCTYPE raise an XmlException. That exception, like
            // one for malformed XML, leaves this method and is caught by the calling Parse method.
            var doc = new XmlDocument();
            doc.XmlResolver = null;

            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            // The string reader and XmlReader are disposed after Load; the returned document holds
            // its nodes in memory.
            using (var sr = new StringReader(xml))
            using (var reader = XmlReader.Create(sr, settings))
            {
                doc.Load(reader);
            }

            return doc;
        }

        /// <summary>
        /// Bezpečne získa text z XML elementu.
        /// </summary>
        private static string GetNodeValue(XmlNode node, string xpath, XmlNamespaceManager nsmgr = null)
        {
            if (node == null) return "";
            try
            {
                var selected = nsmgr != null
                    ? node.SelectSingleNode(xpath, nsmgr)
                    : node.SelectSingleNode(xpath);
                return selected?.InnerText?.Trim() ?? "";
            }
            catch (Exception ex)
            {
                logger.Trace(ex, "GetNodeValue failed for '{0}'", xpath);
                return "";
            }
        }

        /// <summary>
        /// Nájde node podľa lokálneho názvu elementu (namespace-agnostic).
        /// </summary>
        private static string GetLocalNodeValue(XmlNode node, string localName)
        {
            // A missing node gives an empty string, so callers can chain lookups on optional
            // parents without null checks.
            if (node == null) return "";
            try
            {
                // The union covers descendant elements plus attributes of the node itself and its
                // descendants, and the first match in document order wins. An attribute on the
                // context node therefore beats any child element, and a match at any depth counts.
                var child = node.SelectSingleNode($".//*[local-name()='{localName}'] | .//@*[local-name()='{localName}']");
                // For an attribute InnerText is its value; for an element it is all descendant
                // text joined, trimmed at the ends.
                return child?.InnerText?.Trim() ?? "";
            }
            catch (Exception ex)
            {
                // A lookup failure such as an XPath error is logged at Trace and yields an empty
                // string, so one bad field does not abort the section.
                logger.Trace(ex, "GetLocalNodeValue failed for '{0}'", localName);
                return "";
            }
        }

        /// <summary>
        /// Vráti prvú neprázdnu hodnotu.
        /// </summary>
        private static string FirstNonEmpty(string first, string second)
        {
            // Only first is tested; when it is null or empty, second is returned unchanged even if
            // it is null too.
            return string.IsNullOrEmpty(first) ? second : first;
        }

        /// <summary>
        /// Extrahuje čitateľné hodnoty z OID kód prvkov (napr. Pohlavie → displayName/name).
        /// </summary>
        private static string GetReadableValue(XmlNode node, string localName)
        {
            if (node == null) return "";
            try
            {
                // Unlike GetLocalNodeValue, this matches elements only, never attributes.
                var child = node.SelectSingleNode($".//*[local-name()='{localName}']");
                if (child == null) return "";

                // Skús nájsť čitateľnú hodnotu v OID kód prvku
                var nameNode = child.SelectSingleNode(".//*[local-name()='Name']")
                            ?? child.SelectSingleNode(".//*[local-name()='displayName']")
                            ?? child.SelectSingleNode(".//*[local-name()='Nazov']")
                            ?? child.SelectSingleNode(".//*[local-name()='name']")
                            ?? child.Attributes?["displayName"];
                // Local-name matching is case-sensitive, so Name and name are separate tries. The
                // first found of Name, displayName, Nazov and name wins, then a displayName
                // attribute on the element itself.
                if (nameNode != null)
                    return nameNode.InnerText?.Trim() ?? "";

                // Ak nemá vnorené kód prvky, vezmi priamo text (ak nenie len whitespace)
                if (!child.HasChildNodes || (child.ChildNodes.Count == 1 && child.FirstChild is XmlText))
                    return child.InnerText?.Trim() ?? "";

                // An element whose children are only other elements, none named like the tries
                // above, yields an empty string instead of their joined text. A leaf or
                // single-text element has already returned its own text just above.
                return "";
            }
            catch (Exception ex)
            {
                logger.Trace(ex, "GetReadableValue failed for '{0}'", localName);
                return "";
            }
        }
        #endregion

        #region Kontaktné údaje
        /// <summary>
        /// Parsuje odpoveď zo služby DajPacientskySumarKontaktneUdaje_v4.
        /// </summary>
        public static void ParseKontaktneUdaje(PatientSummaryData data, string xml)
        {
            // An empty response adds a message and returns before the try, leaving
            // KontaktneUdajeNacitane false and all fields untouched.
            if (string.IsNullOrEmpty(xml))
            {
                data.Chyby.Add("Prázdna odpoveď z DajPacientskySumarKontaktneUdaje_v4");
                return;
            }

            try
            {
                var doc = SafeLoadXml(xml);

                // Parsuj informácie o pacientovi
                var pacientNode = doc.SelectSingleNode("//*[local-name()='InformacieOPacientovi_v4']");
                // Only the first InformacieOPacientovi_v4 anywhere in the document is read;
                // without it, the address and contact fields keep their previous values.
                if (pacientNode != null)
                {
                    // Adresa
                    var adresaNode = pacientNode.SelectSingleNode(".//*[local-name()='AdresaPacienta']");
                    if (adresaNode != null)
                    {
                        // Street and number are joined with a space, so a missing number leaves a
                        // trailing space and both missing give a single space rather than an empty
                        // string.
                        data.AdresaUlica = GetLocalNodeValue(adresaNode, "StreetName") + " " +
                                          GetLocalNodeValue(adresaNode, "BuildingNumber");
                        data.AdresaMesto = GetLocalNodeValue(adresaNode, "Municipality");
                        data.AdresaPsc = GetLocalNodeValue(adresaNode, "PostalCode");
                        data.AdresaKrajina = GetLocalNodeValue(adresaNode, "Country");
                    }

                    // Kontakt
                    data.Telefon = GetLocalNodeValue(pacientNode, "TelefonPacienta");
                    data.Email = GetLocalNodeValue(pacientNode, "EmailPacienta");
                }

                // Parsuj osobné údaje pacienta
                var osobneUdajeNode = doc.SelectSingleNode("//*[local-name()='DajPrZS_Response']//*[local-name()='PersonData']");
                // Personal data comes from the first PersonData under a DajPrZS_Response element.
                // Each nested level is optional, and a missing one just skips its fields.
                if (osobneUdajeNode != null)
                {
                    var fyzOsobaNode = osobneUdajeNode.SelectSingleNode(".//*[local-name()='PhysicalPerson']");
                    if (fyzOsobaNode != null)
                    {
                        var menoNode = fyzOsobaNode.SelectSingleNode(".//*[local-name()='PersonName']");
                        if (menoNode != null)
                        {
                            data.Meno = GetLocalNodeValue(menoNode, "GivenName");
                            data.Priezvisko = GetLocalNodeValue(menoNode, "FamilyName");
                        }

                        var narodeniaNode = fyzOsobaNode.SelectSingleNode(".//*[local-name()='Birth']");
                        if (narodeniaNode != null)
                        {
                            data.DatumNarodenia = GetLocalNodeValue(narodeniaNode, "DateOfBirth");
                            var miestoNarodeniaNode = narodeniaNode.SelectSingleNode(".//*[local-name()='PlaceOfBirth']");
                            if (miestoNarodeniaNode != null)
                            {
                                var mesto = GetReadableValue(miestoNarodeniaNode, "Municipality");
                                var krajina = GetReadableValue(miestoNarodeniaNode, "Country");
                                // Only non-empty parts are joined. City and country give "city,
                                // country", one of them gives that part alone, and neither gives
                                // an empty string.
                                var parts = new List<string>();
                                if (!string.IsNullOrEmpty(mesto)) parts.Add(mesto);
                                if (!string.IsNullOrEmpty(krajina)) parts.Add(krajina);
                                data.MiestoNarodenia = string.Join(", ", parts);
                            }
                        }

                        // These go through GetReadableValue, so a coded element yields its name
                        // text rather than the raw code.
                        data.Pohlavie = GetReadableValue(fyzOsobaNode, "Sex");
                        data.RodinnyStav = GetReadableValue(fyzOsobaNode, "MaritalStatus");
                        data.Narodnost = GetReadableValue(fyzOsobaNode, "Nationality");
                    }
                }

                // Parsuj zmluvného lekára
                var zlNode = doc.SelectSingleNode("//*[local-name()='ZmluvnyLekar']");
                if (zlNode != null)
                {
                    // A new object replaces any earlier ZmluvnyLekar; an absent node leaves the
                    // old value, which is null on a fresh object.
                    data.ZmluvnyLekar = new ZmluvnyLekar
                    {
                        IdZPr = GetLocalNodeValue(zlNode, "IdZPr"),
                        Meno = GetLocalNodeValue(zlNode, "Meno"),
                        PlatnostOd = GetLocalNodeValue(zlNode, "PlatnostOd"),
                        PlatnostDo = GetLocalNodeValue(zlNode, "PlatnostDo")
                    };
                }

                // Parsuj zdravotné poistenie
                var poistenieNode = doc.SelectSingleNode("//*[local-name()='ZdravotnePoistenie']");
                if (poistenieNode != null)
                {
                    // NazovPoistovne goes through FirstNonEmpty with null as the fallback, so a
                    // missing name is stored as null while the other three fields get an empty
                    // string.
                    data.Poistenie = new ZdravotnePoistenie
                    {
                        KodPoistovne = GetLocalNodeValue(poistenieNode, "IdZP"),
                        NazovPoistovne = FirstNonEmpty(GetLocalNodeValue(poistenieNode, "NazovZP"), null),
                        PlatnostOd = GetLocalNodeValue(poistenieNode, "PlatnostOd"),
                        PlatnostDo = GetLocalNodeValue(poistenieNode, "PlatnostDo")
                    };
                }

                // Parsuj kontaktné osoby
                var kontaktNodes = doc.SelectNodes("//*[local-name()='KontaktnaOsoba_v4']");
                if (kontaktNodes != null)
                {
                    foreach (XmlNode kontaktNode in kontaktNodes)
                    {
                        var osoba = new KontaktnaOsoba
                        {
                            Meno = GetLocalNodeValue(kontaktNode, "Meno"),
                            Priezvisko = GetLocalNodeValue(kontaktNode, "Priezvisko"),
                            Telefon = GetLocalNodeValue(kontaktNode, "Telefon"),
                            Email = GetLocalNodeValue(kontaktNode, "Email"),
                            Vztah = GetLocalNodeValue(kontaktNode, "Vztah")
                        };

                        var adresaNode = kontaktNode.SelectSingleNode(".//*[local-name()='Adresa']");
                        if (adresaNode != null)
                        {
                            // The contact address is built as street, space, number, comma, city,
                            // for example "S N, M"; empty parts leave their separators in place.
                            osoba.Adresa = GetLocalNodeValue(adresaNode, "StreetName") + " " +
                                          GetLocalNodeValue(adresaNode, "BuildingNumber") + ", " +
                                          GetLocalNodeValue(adresaNode, "Municipality");
                        }

                        // A contact is kept only when it has a first name, surname or phone; one
                        // with only email, relation or address is dropped. Contacts are appended
                        // with no duplicate check, so parsing twice into the same data lists them
                        // twice.
                        if (!string.IsNullOrEmpty(osoba.Meno) || !string.IsNullOrEmpty(osoba.Priezvisko) ||
                            !string.IsNullOrEmpty(osoba.Telefon))
                        {
                            data.KontaktneOsoby.Add(osoba);
                        }
                    }
                }

                // Reached only if nothing above threw. Fields filled before an exception stay set
                // even though this flag remains false.
                data.KontaktneUdajeNacitane = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Chyba pri parsovaní kontaktných údajov");
                data.Chyby.Add($"Chyba pri parsovaní kontaktných údajov: {ex.Message}");
            }
        }
        #endregion

        #region Emergentné údaje
        /// <summary>
        /// Parsuje odpoveď zo služby DajPacientskySumarEDS_v2.
        /// </summary>
        public static void ParseEDS(PatientSummaryData data, string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                data.Chyby.Add("Prázdna odpoveď z DajPacientskySumarEDS_v2");
                return;
            }

            try
            {
                // The raw text is stored before loading, so it is kept even when the XML is
                // rejected and EdsNacitane stays false.
                data.EmergentneUdajeXml = xml;
                var doc = SafeLoadXml(xml);

                var udaje = new List<string>();

                // Parsuj krvnú skupinu
                var krvnaNode = doc.SelectSingleNode("//*[local-name()='KrvnaSkupina']");
                if (krvnaNode != null)
                {
                    // A displayName attribute or element on KrvnaSkupina or any descendant is
                    // preferred. Otherwise the element's whole trimmed text is used, which joins
                    // all nested text nodes.
                    data.KrvnaSkupina = GetLocalNodeValue(krvnaNode, "displayName");
                    if (string.IsNullOrEmpty(data.KrvnaSkupina))
                        data.KrvnaSkupina = krvnaNode.InnerText?.Trim();
                }

                // Parsuj alergie
                var alergiaNodes = doc.SelectNodes("//*[local-name()='Alergia' or local-name()='AlergickaReakcia']");
                // Each matched node, at any depth, adds one line when it has a displayName or
                // Nazov; nodes with neither are skipped.
                if (alergiaNodes != null)
                {
                    foreach (XmlNode alergiaNode in alergiaNodes)
                    {
                        var nazov = GetLocalNodeValue(alergiaNode, "displayName");
                        if (string.IsNullOrEmpty(nazov))
                            nazov = GetLocalNodeValue(alergiaNode, "Nazov");
                        if (!string.IsNullOrEmpty(nazov))
                            udaje.Add($"Alergia: {nazov}");
                    }
                }

                // Parsuj závažné diagnózy
                var diagnozaNodes = doc.SelectNodes("//*[local-name()='ZavaznaDiagnoza' or local-name()='Diagnoza']");
                if (diagnozaNodes != null)
                {
                    foreach (XmlNode diagNode in diagnozaNodes)
                    {
                        var nazov = GetLocalNodeValue(diagNode, "displayName");
                        if (string.IsNullOrEmpty(nazov))
                            nazov = GetLocalNodeValue(diagNode, "Nazov");
                        if (!string.IsNullOrEmpty(nazov))
                            udaje.Add($"Diagnóza: {nazov}");
                    }
                }

                // Parsuj implantáty
                var implantatNodes = doc.SelectNodes("//*[local-name()='Implantat']");
                if (implantatNodes != null)
                {
                    foreach (XmlNode impNode in implantatNodes)
                    {
                        var nazov = GetLocalNodeValue(impNode, "displayName");
                        if (string.IsNullOrEmpty(nazov))
                            nazov = GetLocalNodeValue(impNode, "Nazov");
                        if (!string.IsNullOrEmpty(nazov))
                            udaje.Add($"Implantát: {nazov}");
                    }
                }

                data.EmergentneUdaje = string.Join("\n", udaje);
                data.EdsNacitane = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Chyba pri parsovaní EDS");
                data.Chyby.Add($"Chyba pri parsovaní emergentných dát: {ex.Message}");
            }
        }
        #endregion

        #region Zdravotný sumár
        /// <summary>
        /// Parsuje odpoveď zo služby DajPacientskySumar_v3.
        /// </summary>
        public static void ParseSumar(PatientSummaryData data, string xml)
        {
            // Uses the same empty-response handling as the other Parse methods: a message is added
            // and the flag is left false.
            if (string.IsNullOrEmpty(xml))
            {
                data.Chyby.Add("Prázdna odpoveď z DajPacientskySumar_v3");
                return;
            }

            try
            {
                var doc = SafeLoadXml(xml);

                // Parsuj diagnózy
                var diagnozaNodes = doc.SelectNodes("//*[local-name()='ZavaznaDiagnoza' or local-name()='ZdravotnyProblem']");
                if (diagnozaNodes != null)
                {
                    foreach (XmlNode diagNode in diagnozaNodes)
                    {
                        // Each field tries a coded form first and a plain one second, for example
                        // codeValue before Kod and displayName before Nazov.
                        var diagnoza = new Diagnoza
                        {
                            Kod = FirstNonEmpty(GetLocalNodeValue(diagNode, "codeValue"), GetLocalNodeValue(diagNode, "Kod")),
                            Nazov = FirstNonEmpty(GetLocalNodeValue(diagNode, "displayName"), GetLocalNodeValue(diagNode, "Nazov")),
                            DatumZistenia = FirstNonEmpty(GetLocalNodeValue(diagNode, "DatumZistenia"), GetLocalNodeValue(diagNode, "DatumVzniku")),
                            JeAktivna = GetLocalNodeValue(diagNode, "JeAktivna")?.ToLower() == "true"
                        };

                        // JeAktivna is true only for the text true in any letter case; 1, yes or a
                        // missing element all give false. An entry needs a name or a code to be
                        // kept.
                        if (!string.IsNullOrEmpty(diagnoza.Nazov) || !string.IsNullOrEmpty(diagnoza.Kod))
                        {
                            // Duplicates are found by an exact Kod and Nazov pair against the
                            // whole list, including entries from earlier calls. The same diagnosis
                            // seen as both ZavaznaDiagnoza and ZdravotnyProblem is therefore
                            // stored once.
                            if (!data.Diagnozy.Exists(d => d.Kod == diagnoza.Kod && d.Nazov == diagnoza.Nazov))
                            {
                                data.Diagnozy.Add(diagnoza);
                            }
                        }
                    }
                }

                // Parsuj alergie
                var alergiaNodes = doc.SelectNodes("//*[local-name()='Alergia' or local-name()='Varovanie']");
                if (alergiaNodes != null)
                {
                    foreach (XmlNode alergiaNode in alergiaNodes)
                    {
                        var alergia = new Alergia
                        {
                            Typ = FirstNonEmpty(GetLocalNodeValue(alergiaNode, "TypAlergie"), GetLocalNodeValue(alergiaNode, "Typ")),
                            Nazov = FirstNonEmpty(GetLocalNodeValue(alergiaNode, "displayName"), GetLocalNodeValue(alergiaNode, "Nazov")),
                            Reakcia = GetLocalNodeValue(alergiaNode, "Reakcia"),
                            Zavaznost = GetLocalNodeValue(alergiaNode, "Zavaznost"),
                            DatumZistenia = GetLocalNodeValue(alergiaNode, "DatumZistenia")
                        };

                        // Allergies are deduplicated by Nazov alone, so a later entry with the
                        // same name but a different type or reaction is dropped and the first one
                        // wins. Nameless ones are skipped.
                        if (!string.IsNullOrEmpty(alergia.Nazov) && !data.Alergie.Exists(a => a.Nazov == alergia.Nazov))
                        {
                            data.Alergie.Add(alergia);
                        }
                    }
                }

                // Parsuj zdravotné pomôcky
                var pomockaNodes = doc.SelectNodes("//*[local-name()='ZdravotnaPomocka']");
                if (pomockaNodes != null)
                {
                    foreach (XmlNode pomockaNode in pomockaNodes)
                    {
                        var pomocka = new ZdravotnaPomocka
                        {
                            Nazov = FirstNonEmpty(GetLocalNodeValue(pomockaNode, "displayName"), GetLocalNodeValue(pomockaNode, "Nazov")),
                            Typ = GetLocalNodeValue(pomockaNode, "Typ"),
                            DatumNasadenia = GetLocalNodeValue(pomockaNode, "DatumNasadenia")
                        };

                        // Aids need only a name and are not deduplicated, so a repeated aid or a
                        // second call adds it again.
                        if (!string.IsNullOrEmpty(pomocka.Nazov))
                        {
                            data.ZdravotnePomocky.Add(pomocka);
                        }
                    }
                }

                // Parsuj vitálne hodnoty
                var vitalneNodes = doc.SelectNodes("//*[local-name()='KrvnyTlak' or local-name()='VitalnaHodnota']");
                if (vitalneNodes != null)
                {
                    foreach (XmlNode vitalneNode in vitalneNodes)
                    {
                        // One node can yield up to three entries, all sharing its DatumMerania:
                        // blood pressure, pulse and a generic typed value.
                        var sys = GetLocalNodeValue(vitalneNode, "Systolicky");
                        var dia = GetLocalNodeValue(vitalneNode, "Diastolicky");
                        var pulz = GetLocalNodeValue(vitalneNode, "Pulz");
                        var datum = GetLocalNodeValue(vitalneNode, "DatumMerania");

                        // Blood pressure needs both readings. Systolicky 120 and Diastolicky 80
                        // give Hodnota 120/80 in mmHg, while only one of them gives no entry.
                        if (!string.IsNullOrEmpty(sys) && !string.IsNullOrEmpty(dia))
                        {
                            data.VitalneHodnoty.Add(new VitalnaHodnota
                            {
                                Typ = "Krvný tlak",
                                Hodnota = $"{sys}/{dia}",
                                Jednotka = "mmHg",
                                DatumMerania = datum
                            });
                        }

                        // Pulse is added on its own whenever present, even without blood pressure.
                        if (!string.IsNullOrEmpty(pulz))
                        {
                            data.VitalneHodnoty.Add(new VitalnaHodnota
                            {
                                Typ = "Pulz",
                                Hodnota = pulz,
                                Jednotka = "bpm",
                                DatumMerania = datum
                            });
                        }

                        var tepota = GetLocalNodeValue(vitalneNode, "Hodnota");
                        // Typ is tried before displayName. A value with neither is skipped, while
                        // a missing Jednotka is stored as an empty string.
                        var tepotaTyp = FirstNonEmpty(GetLocalNodeValue(vitalneNode, "Typ"), GetLocalNodeValue(vitalneNode, "displayName"));
                        var tepotaJednotka = GetLocalNodeValue(vitalneNode, "Jednotka");

                        if (!string.IsNullOrEmpty(tepota) && !string.IsNullOrEmpty(tepotaTyp))
                        {
                            data.VitalneHodnoty.Add(new VitalnaHodnota
                            {
                                Typ = tepotaTyp,
                                Hodnota = tepota,
                                Jednotka = tepotaJednotka,
                                DatumMerania = datum
                            });
                        }
                    }
                }

                // Set only after every section has parsed; the lists keep whatever was added
                // before an exception.
                data.ZdravotnysumarNacitany = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Chyba pri parsovaní zdravotného sumára");
                data.Chyby.Add($"Chyba pri parsovaní zdravotného sumára: {ex.Message}");
            }
        }
        #endregion
    }
}
