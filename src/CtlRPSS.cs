/*
 * Validates a fixed-width text file of activity records and splits it into accepted and rejected
 * lines. ctlCoherRPSS reads the input once and counts every line as read. Each line is then
 * skipped if empty, logged with a bracketed reason, or copied unchanged to the result file. Checks
 * run in a fixed order: overall length, record type from the first three characters, exact length
 * from the group count, allowed characters, facility number, then care date. The private helpers
 * only inspect the line passed to them and keep no state.
 */
using System.Text;

using System;
using System.Text.RegularExpressions;
using System.IO;


namespace QUATEVIA.API.PP.HAD.PAPRICA
{
    public class CtlRPSS
    {
        #region CONST
        // position des éléments dans la ligne H02, H12, HA2 ou HB2
        private const Int32 OFS_VER_FMT = 0;
        /// <summary>
        /// Offsets are zero-based character positions; the two facility numbers are the nine
        /// characters from 3 to 11 and from 12 to 20.
        /// </summary>
        private const Int32 OFS_NO_FINESS_JUR = 3;
        private const Int32 OFS_NO_FINESS_ETB = 12;
        /// <summary>
        /// Care date fields: day at 221–222, month at 223–224 and year at 225–228, so they end
        /// exactly at the 229-character fixed part.
        /// </summary>
        private const Int32 OFS_JOUR_RPSS = 221;
        private const Int32 OFS_MOIS_RPSS = 223;
        private const Int32 OFS_ANNEE_RPSS = 225;
        /// <summary>
        /// The group count is a single digit at 238, the last character of the ten-character group
        /// block after the fixed part (229 + 10 = 239), so ungrouped records have no such
        /// character.
        /// </summary>
        private const Int32 OFS_NB_GHT = 238;
        // taille des éléments dans la ligne H02, H12, HA2 ou HB2
        private const Int32 TAIL_NO_FINESS = 9;
        private const Int32 TAIL_INFO_GRP = 10;
        private const Int32 TAIL_VER_FMT = 3;    // le numéro de version du format : 100 pour 1.0.0 par exemple
        private const Int32 TAIL_NB_GHT = 1;
        // taille d'un message complet
        private const Int32 TAILL_RPSS_FIXE = 229;
        /// <summary>
        /// Each group entry adds 21 characters after the fixed part and the group block.
        /// </summary>
        private const Int32 TAILL_GHT = 21;
        private const Int32 TAILL_JOUR_RPSS = 2;
        private const Int32 TAILL_MOIS_RPSS = 2;
        private const Int32 TAILL_ANNEE_RPSS = 4;

        // nombre max de GHT par total
        private const Int32 NB_MAX_GHT = 4;
        #endregion

        //-------------------------------------------------------------

        /// <summary>
        /// contrôle de validité sur les Info RPSS des HAD remontées
        /// </summary>
        public bool ctlCoherRPSS(string ficRPSS, string ficRes, string ficLog, string FINESS,
                                 bool exDGF, bool exOQN, int iTrimestre, int iAnnee
                                 , out long lNbLu , out long lNbIgnore, out long lNbErr)
        {
            Int32 iTailleGHT;
            Int32 iOffGrp;
            String sRPSS;

            Int32 iLgRPSS;
            String sTypEnrRPSS;

            Int32 iNbGHT = 0;
            String sNbGHT = "";

            iTailleGHT = iOffGrp = 0;

            lNbLu = lNbIgnore = lNbErr = 0;

            // All three files use the system's default ANSI code page; the result and log files
            // are overwritten, not appended.
            using System.IO.StreamReader srFichRPSS = new System.IO.StreamReader(ficRPSS, System.Text.Encoding.Default);
            using System.IO.StreamWriter swFichRes = new System.IO.StreamWriter(ficRes, append: false, encoding: System.Text.Encoding.Default);
            using System.IO.StreamWriter swFichLog = new System.IO.StreamWriter(ficLog, append: false, encoding: System.Text.Encoding.Default);

            while ((sRPSS = srFichRPSS.ReadLine()) != null)
            {
                lNbLu++;
                iNbGHT = 0;
                sNbGHT = "";

                iLgRPSS = sRPSS.Length;

                // Empty lines count as ignored, not as errors, so they do not affect the success
                // result.
                if (iLgRPSS == 0 )  // si ligne sans texte : IGNORE
                {
                    lNbIgnore++;

                    continue;
                }

                // The longest grouped record is 229 + 10 + 4 × 21 = 323 characters; anything
                // outside 229..323 is rejected before any substring is taken, which also makes the
                // three-character type read below possible.
                if (iLgRPSS < TAILL_RPSS_FIXE || iLgRPSS > TAILL_RPSS_FIXE + TAIL_INFO_GRP + NB_MAX_GHT * TAILL_GHT)
                {
                    lNbErr++;
                    swFichLog.WriteLine("[LONGUEUR INCORRECTE]:[{0}]", sRPSS);

                    continue;
                }

                // check si message supporté.
                sTypEnrRPSS = sRPSS.Substring(OFS_VER_FMT, TAIL_VER_FMT).ToUpper();
                // The type match ignores case because of ToUpper; ungrouped types get no group
                // block and no entries, grouped types get both, and -1 marks an unknown type.
                switch (sTypEnrRPSS)
                {
                    case "H02":
                        iOffGrp = 0;
                        iTailleGHT = 0;
                        break;

                    case "HA2":
                        iOffGrp = 0;
                        iTailleGHT = 0;
                        break;

                    case "H12":
                        iOffGrp = TAIL_INFO_GRP;
                        iTailleGHT = TAILL_GHT;
                        break;

                    case "HB2":
                        iOffGrp = TAIL_INFO_GRP;
                        iTailleGHT = TAILL_GHT;
                        break;

                    default:
                        iTailleGHT = -1;
                        break;
                }

                if (iTailleGHT >= 0)
                {
                    //recup le nbGHT
                    try
                    {
                        // For a 229-character H02 or HA2 line, position 238 does not exist, so
                        // Substring throws and the catch lets the line through, because its length
                        // formula multiplies the count by 0.
                        sNbGHT = sRPSS.Substring(OFS_NB_GHT, TAIL_NB_GHT).Trim();
                        iNbGHT = Convert.ToInt32(sNbGHT);
                    }
                    catch
                    {
                        // Only a grouped type whose count field was never read is rejected here;
                        // other parse failures go on to the length check.
                        if (sNbGHT.Length == 0 && iTailleGHT>0)
                        {
                            lNbErr++;
                            swFichLog.WriteLine("[ERREUR FORMAT]:[{0}]", sRPSS);
                            continue;
                        }
                    }

                    // Each nested test runs only if the previous one passed, so a rejected line is
                    // logged once, with the first failing reason.
                    if (VerifieLongueurEnregistrement(sRPSS, iTailleGHT, iOffGrp, iNbGHT))
                    {

                        if (isAlphanumerique(sRPSS))
                        {
                            if (VerifieFinessIdentique(sRPSS, FINESS, exDGF, exOQN))
                            {
                                if (VerifieHorsPEriode(sRPSS, iTrimestre, iAnnee))
                                {
                                    swFichRes.WriteLine(sRPSS);
                                }
                                else
                                {
                                    lNbErr++;
                                    swFichLog.WriteLine("[HORS PERIODE]:[{0}]", sRPSS);
                                }
                            }
                            else
                            {
                                lNbErr++;
                                swFichLog.WriteLine("[FINESS INCOHERENT]:[{0}]", sRPSS);
                            }
                        }
                        else
                        {
                            lNbErr++;
                            swFichLog.WriteLine("[CARACTERE ILLICITE]:[{0}]", sRPSS);
                        }
                    }
                    else
                    {
                        lNbErr++;
                        swFichLog.WriteLine("[LONGUEUR INCORRECTE]:[{0}]", sRPSS);
                    }
                }
                else    // type RPSS non supporté
                {
                    lNbErr++;
                    swFichLog.WriteLine("[FMT H02/H12/HA2/HB2 ATTENDUS]:[{0}]", sRPSS);
                }
            }

            swFichLog.Close();
            swFichRes.Close();
            srFichRPSS.Close();

            // True exactly when at least one line reached the result file, since every line read
            // is either ignored, logged as an error, or written.
            return ((lNbLu - (lNbIgnore + lNbErr)) > 0);
        }

        //--------------------------------------------------------------------------
        private Boolean isAlphanumerique(string sRPSS)
        {
            // Allowed characters are digits, ASCII letters, plus, space and hyphen (a hyphen just
            // before ']' is literal); any other character, including accented letters, rejects the
            // line.
            Regex rCaracSaisieAcc = new Regex("[^0-9a-zA-Z+ -]");

            return !rCaracSaisieAcc.IsMatch(sRPSS);
        }

        //--------------------------------------------------------------------------
        private bool VerifieFinessIdentique(string sRPSS, string sFINESS, bool exDGF, bool exOQN)
        {
            // exOQN compares the establishment number and exDGF the legal-entity number; with both
            // flags set the line must match on both, and with neither it always passes.
            if (exOQN && sRPSS.Substring(OFS_NO_FINESS_ETB, TAIL_NO_FINESS) != sFINESS) { return false; }
            if (exDGF && sRPSS.Substring(OFS_NO_FINESS_JUR, TAIL_NO_FINESS) != sFINESS) { return false; }

            return true;
        }

        //--------------------------------------------------------------------------
        // verifie si la date de soin est dans la période visée.
        //--------------------------------------------------------------------------
        private bool VerifieHorsPEriode(string sRPSS, int periode, int iAnnee)
        {
            string sDebVAnnee = "0101";
            string[] tsFinVPeriodes;

            Int64 iDSoin;
            Int64 iDDeb;
            Int64 iDFin;

            // The month-end table is indexed by periode - 1; February ends at 29, so every
            // February day falls within the numeric bound.
            tsFinVPeriodes = new string[] { "0131", "0229", "0331", "0430", "0531", "0630",
                                          "0731", "0831", "0930", "1031", "1130", "1231"};

            // Dates are compared as yyyymmdd integers; the window runs from 1 January of iAnnee to
            // the end of month periode, with 0 treated as 12, so periode must be 0 to 12. Example:
            // iAnnee 2023 and periode 3 give 20230101 to 20230331.
            iDDeb = Convert.ToInt64(iAnnee.ToString() + sDebVAnnee);
            if (periode == 0) { periode = 12; }
            iDFin = Convert.ToInt64(iAnnee.ToString() + tsFinVPeriodes[periode-1]);
            try
            {
                // Day and month are trimmed and left-padded, so " 5" becomes "05"; a non-numeric
                // date makes Convert throw, and the line is then reported as out of period.
                iDSoin = Convert.ToInt64( sRPSS.Substring(OFS_ANNEE_RPSS, TAILL_ANNEE_RPSS).Trim() +
                                    sRPSS.Substring(OFS_MOIS_RPSS, TAILL_MOIS_RPSS).Trim().PadLeft(2,'0')+
                                    sRPSS.Substring(OFS_JOUR_RPSS, TAILL_JOUR_RPSS).Trim().PadLeft(2, '0') );
                
                return (( iDSoin >= iDDeb) && (iDSoin <= iDFin));
            }
            catch
            {
                return false;
            }
        }

        //--------------------------------------------------------------------------
        // verifie si longueur heb valide. nb gr eleve pb.
        //--------------------------------------------------------------------------
        private bool VerifieLongueurEnregistrement(string sRPSS, Int32 iTailleGHT, Int32 iOffGrp, Int32 iNbGHT)
        {

            // A grouped record must carry at least one entry; with zero entries it is rejected
            // even if its length would fit.
            if (iOffGrp > 0 && iNbGHT == 0) { return false; }

            // Expected length is fixed part + group block + entries × 21: H02 and HA2 must be
            // exactly 229, and H12 or HB2 with 2 entries must be 229 + 10 + 42 = 281.
            return ( sRPSS.Length == (TAILL_RPSS_FIXE+iOffGrp+(iNbGHT * iTailleGHT)) );
        }
    }
}
