/*
 * Token rows link a random token string to an IP address and to an expiry stored as text.
 * GenerateToken fills TokenContent with a fresh value and inserts this instance. Get finds a row
 * by its content, and DisableToken removes it. Each method opens and closes its own connection and
 * turns errors into null or silence.
 */
using CynoTo.Desktop.DataAccess.Helpers;
using SQLite;
using System;
using System.Linq;

namespace CynoTo.Desktop.DataAccess
{
    [Table("Token")]
    public class Token
    {
        private const string _tableName = "Token";

        [PrimaryKey, AutoIncrement]
        public int TokenId { get; set; }

        [Unique, NotNull]
        public string TokenContent { get; set; }

        [NotNull]
        public string IPAddress { get; set; }

        [NotNull]
        public string ExpiryTimeStamp { get; set; }

        public string GenerateToken()
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    do
                    {
                        // A GUID string with the dashes removed gives 32 hex characters. The loop
                        // draws again while that value already exists in the table.
                        this.TokenContent = Guid.NewGuid().ToString().Replace("-", "");
                    } while (dbConnection.Table<Token>().Any(x => x.TokenContent == this.TokenContent));

                    var res = dbConnection.Insert(this);
                    // Insert returns the number of rows affected. Zero gives String.Empty, and an
                    // exception gives null.
                    if (res != 0)
                    {
                        return this.TokenContent;
                    }
                    else
                    {
                        return String.Empty;
                    }
                }
                catch (SQLiteException) { return null; }
                catch (Exception) { return null; }
                finally { dbConnection.Close(); }
            }
        }

        public void DisableToken()
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(this.TokenContent))
                    {
                        // Loads all tokens and compares in memory, so the content match is exact
                        // and case-sensitive.
                        var tokenTable = dbConnection.Table<Token>().ToList();
                        var token = tokenTable.FirstOrDefault(x => x.TokenContent == this.TokenContent);
                        if (token != null)
                            dbConnection.Delete(token);
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // If removal fails, the token's expiry is set to the text form of
                        // DateTime.MinValue and the row is updated; failures here are ignored too.
                        ExpiryTimeStamp = DateTime.MinValue.ToString();
                        dbConnection.Update(this);
                    }
                    catch (Exception) { }
                }
                finally { dbConnection.Close(); }
            }
        }

        public static Token Get(string tokenContent)
        {
            if (string.IsNullOrWhiteSpace(tokenContent))
                return null;

            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    var tokenTable = dbConnection.Table<Token>().ToList();
                    var token = tokenTable.FirstOrDefault(x => x.TokenContent == tokenContent);
                    // Unknown content yields a new, unsaved Token with id 0 and no IP address or
                    // expiry. Null comes back only for blank input or an error.
                    token = token == null ? new Token { TokenId = 0, TokenContent = tokenContent } : token;
                    return token;
                }
                catch (SQLiteException) { return null; }
                catch (Exception) { return null; }
                finally { dbConnection.Close(); }
            }
        }
    }
}
