namespace NorviVo.Properties
{
    /// <summary>
    /// Strongly typed access to the texts in Resources.resx (the contract dialog's messages).
    /// </summary>
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("NorviVo.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   "Abbrechen"
        /// </summary>
        internal static string Abbrechen
        {
            get
            {
                return ResourceManager.GetString("Abbrechen");
            }
        }

        /// <summary>
        ///   "Änderungen jetzt speichern?"
        /// </summary>
        internal static string AenderungenJetztSpeichern
        {
            get
            {
                return ResourceManager.GetString("AenderungenJetztSpeichern");
            }
        }

        /// <summary>
        ///   "Änderungen speichern"
        /// </summary>
        internal static string AenderungenSpeichern
        {
            get
            {
                return ResourceManager.GetString("AenderungenSpeichern");
            }
        }

        /// <summary>
        ///   "Alle Dateien"
        /// </summary>
        internal static string AlleDateien
        {
            get
            {
                return ResourceManager.GetString("AlleDateien");
            }
        }

        /// <summary>
        ///   "Antwort"
        /// </summary>
        internal static string Antwort
        {
            get
            {
                return ResourceManager.GetString("Antwort");
            }
        }

        /// <summary>
        ///   "Das XML-Fragment:"
        /// </summary>
        internal static string DasXmlFragment
        {
            get
            {
                return ResourceManager.GetString("DasXmlFragment");
            }
        }

        /// <summary>
        ///   "Das Datenbankverzeichnis darf nicht leer sein."
        /// </summary>
        internal static string DbDirDarfNichtNullOderLeer
        {
            get
            {
                return ResourceManager.GetString("DbDirDarfNichtNullOderLeer");
            }
        }

        /// <summary>
        ///   "Details fachliche Rückmeldung"
        /// </summary>
        internal static string DetailsFachlicheRueckmeldung
        {
            get
            {
                return ResourceManager.GetString("DetailsFachlicheRueckmeldung");
            }
        }

        /// <summary>
        ///   "Details technische Rückmeldungen"
        /// </summary>
        internal static string DetailsTechnischeRueckmeldungen
        {
            get
            {
                return ResourceManager.GetString("DetailsTechnischeRueckmeldungen");
            }
        }

        /// <summary>
        ///   "Dialog schliessen und Änderungen verwerfen?"
        /// </summary>
        internal static string DialogSchliessenUndAenderungenVerwerfen
        {
            get
            {
                return ResourceManager.GetString("DialogSchliessenUndAenderungenVerwerfen");
            }
        }

        /// <summary>
        ///   "Die Antwort des EBICS-Servers kann nicht interpretiert werden"
        /// </summary>
        internal static string DieAntwortDesEbicsServersKannNichtInterpretiert
        {
            get
            {
                return ResourceManager.GetString("DieAntwortDesEbicsServersKannNichtInterpretiert");
            }
        }

        /// <summary>
        ///   "Die neuen Parameter müssen zuerst gespeichert werden."
        /// </summary>
        internal static string DieNeuenParameterMuessenGespeichert
        {
            get
            {
                return ResourceManager.GetString("DieNeuenParameterMuessenGespeichert");
            }
        }

        /// <summary>
        ///   "Die öffentlichen Schlüssel der Bank wurden gespeichert. Bitte prüfen und akzeptieren Sie sie mit "Bankschlüssel anzeigen"."
        /// </summary>
        internal static string DieOeffentlichenSchluesselWurden
        {
            get
            {
                return ResourceManager.GetString("DieOeffentlichenSchluesselWurden");
            }
        }

        /// <summary>
        ///   "Die Parameter wurden gespeichert."
        /// </summary>
        internal static string DieParameterWurdenGespeichert
        {
            get
            {
                return ResourceManager.GetString("DieParameterWurdenGespeichert");
            }
        }

        /// <summary>
        ///   "Die Übermittlung war"
        /// </summary>
        internal static string DieUebermittlungWar
        {
            get
            {
                return ResourceManager.GetString("DieUebermittlungWar");
            }
        }

        /// <summary>
        ///   "Das Feld "{0}" enthält eine ungültige Eingabe."
        /// </summary>
        internal static string EnhaeltEineUngueltigeEingabe
        {
            get
            {
                return ResourceManager.GetString("EnhaeltEineUngueltigeEingabe");
            }
        }

        /// <summary>
        ///   "Fehler"
        /// </summary>
        internal static string Fehler
        {
            get
            {
                return ResourceManager.GetString("Fehler");
            }
        }

        /// <summary>
        ///   "Das Feld darf nicht leer sein."
        /// </summary>
        internal static string FeldDarfNichtLeerSein
        {
            get
            {
                return ResourceManager.GetString("FeldDarfNichtLeerSein");
            }
        }

        /// <summary>
        ///   "Meldung {0} senden"
        /// </summary>
        internal static string MeldungSenden
        {
            get
            {
                return ResourceManager.GetString("MeldungSenden");
            }
        }

        /// <summary>
        ///   "Report-Text"
        /// </summary>
        internal static string ReportText
        {
            get
            {
                return ResourceManager.GetString("ReportText");
            }
        }

        /// <summary>
        ///   "Return-Code"
        /// </summary>
        internal static string ReturnCode
        {
            get
            {
                return ResourceManager.GetString("ReturnCode");
            }
        }

        /// <summary>
        ///   "Speichern"
        /// </summary>
        internal static string Speichern
        {
            get
            {
                return ResourceManager.GetString("Speichern");
            }
        }

        /// <summary>
        ///   "Zertifikat mit dem öffentlichen Schlüssel wählen"
        /// </summary>
        internal static string WaehleZertifikatMitOeffentlichemSchluessel
        {
            get
            {
                return ResourceManager.GetString("WaehleZertifikatMitOeffentlichemSchluessel");
            }
        }

        /// <summary>
        ///   "Bitte den Wert nach den Angaben der Bank eingeben."
        /// </summary>
        internal static string WertNachAngabenBankEingeben
        {
            get
            {
                return ResourceManager.GetString("WertNachAngabenBankEingeben");
            }
        }

        /// <summary>
        ///   "Zertifikat"
        /// </summary>
        internal static string Zertifikat
        {
            get
            {
                return ResourceManager.GetString("Zertifikat");
            }
        }

        /// <summary>
        ///   "erfolgreich"
        /// </summary>
        internal static string erfolgreich
        {
            get
            {
                return ResourceManager.GetString("erfolgreich");
            }
        }

        /// <summary>
        ///   "fehlerhaft"
        /// </summary>
        internal static string fehlerhaft
        {
            get
            {
                return ResourceManager.GetString("fehlerhaft");
            }
        }
    }
}
