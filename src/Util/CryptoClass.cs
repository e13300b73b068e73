/*
 * Reads and writes the application's encrypted log files and checks a licence password. DecryptLog
 * splits a file on ';', Base64-decodes each piece and passes it to Decrypt, which reverses
 * EncryptString using Rijndael in CBC mode with a caller-supplied key and IV; keyLogTech and
 * ivLogTech are a static pair for these calls. checkMDP takes the largest number from a licence
 * XML file, combines it with the current date, and compares the results with the given password,
 * building one accepted form through getMDPJeuDeMot and the logTable strings. The public static
 * fields are writable by any caller, so changing them changes what later calls use.
 */
using LogReader.Properties;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Security.Permissions;
using System.Windows;
using System.Xml;
using System.CodeDom;

namespace LogReader.Util
{
    /// <summary>
    /// Holds only static members, so it cannot be instantiated and is used through the class name.
    /// </summary>
    static class CryptoClass
    {      
        /// <summary>
        /// Cette fonction svt à décrypter n'importe quel document créé par l'AV
        /// </summary>
        /// <param name="key"> clé de décryptage</param>
        /// <param name="IV"> Vecteur d'initialisation de l'encryptage</param>
        /// <param name="pathFile">le path du fichier crypté</param>
        public static string DecryptLog(byte[] key, byte[] IV, string pathFile)
        {
            // The file is read as text; the pieces are Base64, so the reader's encoding does not
            // change them.
            StreamReader reader = new StreamReader(pathFile);
            string result = "";

            //On lit l'ensemble du fichier
            string fileContent = reader.ReadToEnd();

            //Chaque instance commence par un ';' donc on splitte en conséquence
            string[] content = fileContent.Split(new char[] { ';' });
            // The split array already holds all the text, so the file handle can be released
            // before the decryption loop.
            reader.Close();

            //On décrypte chaque instance à la volée
            foreach (String instance in content)
            {
                // Because each instance starts with ';', the piece before the first ';' is empty,
                // e.g. ";x;y" splits into "", "x", "y". The empty piece decodes to an empty array,
                // which Decrypt turns into an empty string, so the result is the decrypted pieces
                // joined in file order. A piece that is not valid Base64 throws FormatException
                // and ends the whole call.
                result += Decrypt(Convert.FromBase64String(instance), key, IV);
            }

            return result;
        }

        /// <summary>
        /// Cette fonction vide le contenu d'un fichier shared (client)
        /// </summary>
        /// <param name="key"> clé de décryptage</param>
        /// <param name="IV"> Vecteur d'initialisation de l'encryptage</param>
        /// <param name="pathFile">le path du fichier crypté</param>
        public static void EncryptLog(byte[] key, byte[] IV, string pathFile)
        {
            // The reader only opens and closes the file, so a missing path throws
            // FileNotFoundException here before anything is truncated.
            StreamReader reader = new StreamReader(pathFile);
            string content = "";

            //On remplit le fichier avec du vide
            reader.Close();
            // Writing an empty string truncates the file to zero length; the writer then reopens
            // it and writes content, which is empty, so the file ends up empty.
            File.WriteAllText(pathFile, string.Empty);
            //puis on le réouvre pour l'éditer
            StreamWriter writer = new StreamWriter(pathFile);
            writer.Write(content);
            writer.Close();
        }

        public static string getMDPJeuDeMot( ulong mdp)
        {
            // Picks a logTable entry by mdp modulo the table length and appends the decimal digits
            // of mdp, e.g. mdp 3 gives entry 3 followed by "3"; most entries end with a space, so
            // the digits follow after a space. Convert.ToInt32 runs before the modulo and throws
            // OverflowException when mdp exceeds int.MaxValue.
            return logTable[Convert.ToInt32(mdp) % logTable.Length] + mdp; 
        }

        /// <summary>
        /// Returns 0 when the licence file is absent or nothing matches, 1 when mdp equals the
        /// date-based number or, after first use, the value stored in the registry, and 2 when it
        /// equals the getMDPJeuDeMot form.
        /// </summary>
        public static int checkMDP(String mdp, Boolean isFirstUse)
        {
            int result = 0;

            // Without the licence file, no password is accepted, not even the registry one.
            if (!File.Exists(@"C:\ProgramData\PRIVIVAN-MECA\Automobile\Licence.xml"))
            {
                return result;
            }

            ulong nb1 = 0;
            ulong nb2 = 0;

            var xmldoc = new XmlDocument();
            
            // Load throws XmlException on malformed XML. Every element named "number" is
            // collected, whatever its parent.
            xmldoc.Load(@"C:\ProgramData\PRIVIVAN-MECA\Automobile\Licence.xml");
            var numbers = xmldoc.GetElementsByTagName("number");
            int id = 0;

            // Scans for the largest value and keeps the index of its first occurrence, since only
            // a strictly greater value moves id. With numbers "120" and "4507", id ends at 1. Each
            // InnerXml must parse as an unsigned integer, or Convert.ToUInt64 throws.
            for (int i = 0; i < numbers.Count; i++)
            {
                if (Convert.ToUInt64(numbers[i].InnerXml) > nb1)
                {
                    nb1 = Convert.ToUInt64(numbers[i].InnerXml);
                    id = i;
                }
            }

            int size = Convert.ToString(numbers[id].InnerXml).Length;

            // nb1 becomes the first two digits of the chosen number, or its only digit when it has
            // one: "4507" gives 45 and "7" gives 7.
            if (size == 0)
                nb1 = Convert.ToUInt64(numbers[id].InnerXml);
            else
                nb1 = Convert.ToUInt64(Convert.ToString(numbers[id].InnerXml).Substring(0, size >= 2 ? 2: 1));

            // nb2 keeps the full value, e.g. 4507.
            nb2 = Convert.ToUInt64(numbers[id].InnerXml);

            // Counts whole days from a fixed base date to the local current time, so the value
            // changes at local midnight. DateTime.Parse reads the base date with the current
            // culture.
            int date = (DateTime.Now - DateTime.Parse("01/01/1900")).Days;            
            // Only the day of the month, from 1 to 31, feeds the second form.
            int dateInverse = DateTime.Now.Day;

            // With nb1 45 and a day count D, the first form is the decimal text of D + 45. With
            // nb2 4507 on the 9th, calculInv is 4516.
            ulong calcul = Convert.ToUInt64(date) + nb1;
            ulong calculInv = Convert.ToUInt64(dateInverse) + nb2;

            // With calculInv 4516, this yields the logTable entry at 4516 modulo the table length,
            // followed by "4516". It is built before any comparison, so its overflow rule applies
            // even when the first check would match.
            String mdpAvecEffetCool = getMDPJeuDeMot(calculInv);

            // The checks run in order and stop at the first match, so a password equal to both the
            // first form and the word form yields 1.
            if (calcul.ToString() == mdp )
            {
                result = 1;
            }
            else if(!isFirstUse  && Registry.GetValue(@"HKEY_CURRENT_USER\Software\PRIVIVAN-MECA\Automobile\LogReader", "MDP", null).ToString() == mdp)
            {
                // The registry is read only when isFirstUse is false, so on first use a stored
                // password is never accepted.
                result = 1;
            }
            else if (mdpAvecEffetCool == mdp)
            {
                //Password par défaut, tout le monde l'a
                result = 2;
            }

            return result;
        }
        /// <summary>
        /// Hashes the ASCII bytes of input with MD5 and returns 32 uppercase hex characters, two
        /// per byte through "X2". Characters outside ASCII are encoded as '?', so different
        /// non-ASCII strings can produce the same hash.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Cette fonction cs permet d'encrypter un string puis de le retourner en byte Array
        /// </summary>
        /// <param name="message"> le string à encrypter</param>
        /// <param name="Key"> clé de décryptage</param>
        /// <param name="IV"> Vecteur d'initialisation de l'encryptage</param>
        public static byte[] EncryptString(string message, byte[] Key, byte[] IV)
        {
            // Stays null if an exception other than the two early-returning ones is caught, so the
            // caller receives null on any failure handled below.
            byte[] encrypted = null;
            // Create a new RijndaelManaged.    
            RijndaelManaged rijAlg = new RijndaelManaged();
            // Key and IV are set before the try, so a key or IV of an unsupported length throws
            // CryptographicException straight to the caller instead of being caught below.
            rijAlg.Key = Key;
            rijAlg.IV = IV;
            // CBC with the default PKCS7 padding; Decrypt uses the same mode, key and IV to
            // reverse it.
            rijAlg.Mode = CipherMode.CBC;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, rijAlg.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(cs))
                        {
                            // StreamWriter writes UTF-8 without a byte-order mark, which the
                            // StreamReader in Decrypt reads back unchanged.
                            writer.Write(message);
                            writer.Close();
                        }
                        cs.Close();
                    }
                    // Closing the writer flushes its text into the CryptoStream, and closing the
                    // CryptoStream writes the final padded block. ToArray must come after both, or
                    // the last block would be missing.
                    encrypted = ms.ToArray();
                    ms.Close();
                }
            }
            catch (CryptographicException e)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", e.Message);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("A file error occurred: {0}", e.Message);
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: {0}", e.Message);
            }
            finally
            {
                // Memoire lache
                rijAlg.Clear();
            }
            // On retourne la en Bytes
            return encrypted;
        }

        /// <summary>
        ///   Fonction qui permet de Decrypter un Byte[] en string   
        /// </summary>
        /// <param name="cipherData">le bite array</param>
        /// <param name="key"> clé</param>
        /// <param name="iv"> initialisation</param>
        public static string Decrypt(byte[] cipherData, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (cipherData.Length == 0)
                // If there is no data:
                return "";

            // Create an RijndaelManaged object with the specified key and IV.
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                // The key and IV must match those given to EncryptString. A wrong key or corrupt
                // data usually surfaces as a CryptographicException on bad padding during
                // ReadToEnd, and nothing here catches it.
                rijAlg.Key = key;
                rijAlg.IV = iv;
                rijAlg.Mode = CipherMode.CBC;

                // Create a decrytor from the key and vector.
                using (ICryptoTransform decryptor = rijAlg.CreateDecryptor(key, iv))
                // Use memory to hold and decrypt data.
                using (MemoryStream msDecrypt = new MemoryStream(cipherData))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // ReadToEnd pulls all the plaintext through the decryptor. The using blocks
                    // dispose the reader, the streams and the transform even when it throws.
                    return srDecrypt.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Données
        /// </summary>
        public static String pathLogTech = "IRREFRAGABLE.privivan";
        /// <summary>
        /// A 32-character ASCII string encodes to 32 UTF-8 bytes, a 256-bit Rijndael key. The
        /// 16-byte IV matches the default 128-bit block size that CBC needs.
        /// </summary>
        public static byte[] keyLogTech = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_32_BYTES_LONG_XX");
        public static byte[] ivLogTech = Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");
        /// <summary>
        /// Relative file names resolve against the process's current directory when they are
        /// opened.
        /// </summary>
        public static String pathLogClient = "historiqueLogClient.csv";
        /// <summary>
        /// getMDPJeuDeMot indexes these entries through a modulo, so adding, removing or reordering
        /// entries changes the generated password strings.
        /// </summary>
        static string[] logTable =
        {
            "Abel Auboisdormant ",
            "Adam Labrosse ",
            "Adèle Morte ",
            "Agathe Zeblouse ",
            "Agnès Moitrankil ",
            "Agnès Téziste ",
            "Ahmed Epan ",
            "Aïcha Fémal ",
            "Alain Di ",
            "Alain Parfait ",
            "Alain Posteur ",
            "Alain Proviste ",
            "Alain Sop ",
            "Alain Térieur ",
            "Alain Tuission ",
            "Alain Verse ",
            "Alan Foiré ",
            "Alban Bou ",
            "Aldo Berman ",
            "Alex Cité ",
            "Alex Pyration ",
            "Alex Térieur ",
            "Alex Trémité ",
            "Ali Gator ",
            "Alonso Balmasqué ",
            "Alphonse Danlemur ",
            "Amar Di ",
            "Amédée Bu ",
            "Amédée Pan ",
            "André Desartistes ",
            "Anna Conda ",
            "Anna Purna ",
            "Anna Tomie ",
            "Anne Orak ",
            "Annie Versaire ",
            "Aubin Sahalor ",
            "Aude Javel ",
            "Aude Vaisselle ",
            "Berthe Alors ",
            "Berthe Zéprofit ",
            "Beth Rave ",
            "Brice Glace ",
            "Camille Honête ",
            "Candy Raton ",
            "Carry Bout ",
            "Cathy Mini ",
            "Cécile Encieu ",
            "Cécile Onxa ",
            "Céline Evitable ",
            "Chantal Astarac ",
            "Côme Toulemonde ",
            "Daisy Desrata ",
            "Daisy Draté ",
            "Daisy Rable ",
            "David Etonsac ",
            "Delphine Talaron ",
            "Denis Chon ",
            "Dereck Tom ",
            "Donna Semeurt ",
            "Eddy Moitou ",
            "Edith Orial ",
            "Eléonore Iléosud ",
            "Elie Vadeboncoeur ",
            "Ella Danlos ",
            "Ella de Bonzieux ",
            "Elmer Itmieu ",
            "Elsa Bitacoté ",
            "Elsa Dorsa ",
            "Elvire Agoche ",
            "Elvire Horouge ",
            "Eric Hésotte ",
            "Eva Donchier ",
            "Eva Lavétoncul ",
            "Eva Peauré ",
            "Eva Pisser ",
            "Eva Tefairevoir ",
            "Eve Rest ",
            "Félicie Tation ",
            "Fred Voyage ",
            "Gaspard Alizan ",
            "Geoffroy Danledo ",
            "Gérard Menvussa ",
            "Guy de Michelin ",
            "Guy Liguili ",
            "Guy Mauve ",
            "Guy Tarehéro ",
            "Guy Tarélectrique ",
            "Harry Cobeure ",
            "Harry Cover ",
            "Harry Stocrate ",
            "Hassan Cehef ",
            "Henri Hencor ",
            "Homer Dalors ",
            "Humphrey Bienfufer ",
            "Ines Spéré ",
            "Inès Alamaternité ",
            "Jacky Mono ",
            "Jacques Célère ",
            "Jacques Ouzi ",
            "Jade Mire ",
            "Jade Or ",
            "Jamal Partout ",
            "James Tonpticul ",
            "Jean Aimarre ",
            "Jean Balle ",
            "Jean Banbois ",
            "Jean Cérien ",
            "Jean Conépas ",
            "Jean Tanrien ",
            "Jennifer Arepassé ",
            "Jerry Canne ",
            "Jerry Golay ",
            "Jessica Nichenin ",
            "Jessica Pote ",
            "John Atend ",
            "John Deuf ",
            "Judas Bricot ",
            "Judas Nanas ",
            "Jude Orange ",
            "Jules Hule ",
            "Juste Icier ",
            "Justin Ptipeu ",
            "Kelly Diossi ",
            "Kelly Diote ",
            "Lary Bambel ",
            "Laure Dure ",
            "Laurent Gina ",
            "Laurent Outan ",
            "Lazare Garcin ",
            "Léna Rines ",
            "Léna Vets ",
            "Léna Zis ",
            "Lenny Fiant ",
            "Léon Dit ",
            "Léonie Das ",
            "Lili Coptère ",
            "Line Evitable ",
            "Lise Cata ",
            "Lise Sava ",
            "Lorie Fice ",
            "Lou Ange ",
            "Luc Ratif ",
            "Luc Sation ",
            "Lucie Fer ",
            "Lydie Commandement ",
            "Maggy Tarestcassé ",
            "Maguy Tarénaze ",
            "Marc Assin ",
            "Marie Nofaringite ",
            "Marie Rouana ",
            "Marie Vière ",
            "Marshall Essence ",
            "Matt Lecul ",
            "Maud Erateur ",
            "Maude Cambrone ",
            "Mehdi Cament ",
            "Mehdi Térannée ",
            "Mélanie Zeteaufrais ",
            "Milène Micoton ",
            "Modeste Oma ",
            "Nestor Ticoli ",
            "Nikita Mère ",
            "Noël Joyeux ",
            "Nordine Ateur ",
            "Norma Leman ",
            "Octave Ergebelle ",
            "Olga Minpleure ",
            "Omar Dalors ",
            "Oscar Abbé ",
            "Otto Graf ",
            "Otto Matik ",
            "Oussama Férir ",
            "Oussama Lairbizar ",
            "Pacôme Toulemonde ",
            "Pat Icier ",
            "Paul Emploi ",
            "Paul Hémique ",
            "Paul Icier ",
            "Paul Ution ",
            "Paula Roïd ",
            "Phil Danstachambre ",
            "Phil Defer ",
            "Quentin Gendarmery ",
            "Ray Ciproque ",
            "Remy Fasol ",
            "Renée Sens ",
            "Robin Desbois ",
            "Roland Culé ",
            "Sacha Hutte ",
            "Sacha Touille ",
            "Sam Convient ",
            "Sam Féchier ",
            "Sam Lécasse ",
            "Sam Pique ",
            "Sam Troulfion ",
            "Samira Bien ",
            "Sandy Kilos ",
            "Sandy Manché ",
            "Sandy Mètrehé ",
            "Sarah Croche ",
            "Sarah Mollis ",
            "Sarah Pelle ",
            "Sarah Tatouille ",
            "Sarah Visseuse ",
            "Scott Ché ",
            "Serge Oin ",
            "Sophie Fonfec ",
            "Sophie Lharmonique ",
            "Sophie Stiqué ",
            "Sylvie Bromasseur ",
            "Tarek Tifié ",
            "Terry Dicule ",
            "Terry Golo ",
            "Terry Kiki ",
            "Thérèse Plendissante ",
            "Thomas Toketchup ",
            "Thomas Wak ",
            "Tim Hagine ",
            "Tom Desavoie ",
            "Tom Egérie ",
            "Tracy Curé ",
            "Usama Fémale ",
            "Vaclav Hélédent ",
            "Vincent Time ",
            "Vincent Timètre ",
            "Vishnou Lapaix ",
            "Vivien Chémoi ",
            "Will Fride ",
            "Xavier Kafairgaf ",
            "Xavier Kapaêtrela ",
            "Yves Remord ",
            "Zackary Amablag",
        };

    }

}
