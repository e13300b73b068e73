/*
 * Holds one parsed line of the client log: a timestamp built from separate date and time text,
 * plus eight string fields and a State. Equals compares the timestamp and all eight strings but
 * not the state. IsModified checks whether two entries share a timestamp but differ in MeCa user,
 * or in details for the same action.
 */
using System;

namespace LogReader
{
    internal class Log
    {
        /// <summary>
        /// Set to State.Nothing by the constructor; nothing in this class assigns it again.
        /// </summary>
        public State state;
        public DateTime DateHeure;
        public string LibVersion;
        public string Version;
        public string NomMachine;
        public string NomUtilisateurMeCa;
        public string NomUtilisateurWindows;
        public string ZoneApplication;
        public string Action;
        public string DetailsAction;

        /// <summary>
        /// The MeCa user name comes before the Windows user name in this parameter list.
        /// PopulateGrid passes the seventh line field (logs[6]) here and the sixth (logs[5]) for
        /// the Windows name.
        /// </summary>
        public Log(string Date, string Heure, string LibVersion, string Version, string NomMachine, string NomUtilisateurMeCa, string NomUtilisateurWindows, string ZoneApplication, string Action, string DetailsAction)
        {
            this.state = State.Nothing;
            // The two parts are joined with one space, so "12/03/2020" and "14:05" become
            // "12/03/2020 14:05". Convert.ToDateTime parses that with the current culture and
            // throws FormatException on text it cannot read.
            DateTime date = Convert.ToDateTime(Date + " " + Heure);
            this.DateHeure = date;
            this.LibVersion = LibVersion;
            this.Version = Version;
            this.NomMachine = NomMachine;
            this.NomUtilisateurMeCa = NomUtilisateurMeCa;
            this.NomUtilisateurWindows = NomUtilisateurWindows;
            this.ZoneApplication = ZoneApplication;
            this.Action = Action;
            this.DetailsAction = DetailsAction;
        }

        /// <summary>
        /// For non-Log arguments, base.Equals is object's reference equality. The string fields are
        /// compared with the != operator, which is an ordinal, case-sensitive value comparison; the
        /// state field is ignored.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj is Log)
            {
                Log log = (Log)obj;

                if (log.DateHeure != this.DateHeure)
                {
                    return false;
                }
                if (log.LibVersion != this.LibVersion)
                {
                    return false;
                }
                if (log.Version != this.Version)
                {
                    return false;
                }
                if (log.NomMachine != this.NomMachine)
                {
                    return false;
                }
                if (log.NomUtilisateurWindows != this.NomUtilisateurWindows)
                {
                    return false;
                }
                if (log.NomUtilisateurMeCa != this.NomUtilisateurMeCa)
                {
                    return false;
                }
                if (log.ZoneApplication != this.ZoneApplication)
                {
                    return false;
                }
                if (log.Action != this.Action)
                {
                    return false;
                }
                if (log.DetailsAction != this.DetailsAction)
                {
                    return false;
                }
                return true;
            }
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// logToCompare must not be null. Different timestamps always give false. With equal
        /// timestamps, a differing MeCa user gives true; otherwise the result is true only when
        /// both actions are equal and the details differ. For example, the same action "Save" with
        /// details "a" and "b" gives true, while actions "Save" and "Load" give false.
        /// </summary>
        public bool IsModified(Log logToCompare)
        {
            //si les log ont la même date/heure mais un utilisateur ou des détails différents
            if (this.DateHeure == logToCompare.DateHeure)
            {
                if (this.NomUtilisateurMeCa != logToCompare.NomUtilisateurMeCa)
                {
                    return true;
                }
                if (this.Action == logToCompare.Action && this.DetailsAction != logToCompare.DetailsAction)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }
    }
}
