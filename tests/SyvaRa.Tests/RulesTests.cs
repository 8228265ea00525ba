/*
 * Checks the helpers that need no cache or network: Utils, JSONParser, Cryptor and RecordTag.Copy.
 * Each test calls a helper with fixed input and compares the result. Only the host test changes
 * shared state (Constants.Instance.URI_HOST), and it restores the old value in a finally block.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using SyvaRa.DataObjects;
using Xunit;

namespace SyvaRa.Tests
{
    public class RulesTests
    {
        [Fact]
        public void PasswordHashIsStableAndTellsPasswordsApart()
        {
            // The same input must give the same hash, and a one-letter change must give a
            // different one.
            Assert.Equal(Utils.GetPasswordHash("correct horse"), Utils.GetPasswordHash("correct horse"));
            Assert.NotEqual(Utils.GetPasswordHash("correct horse"), Utils.GetPasswordHash("correct horsf"));
        }

        [Fact]
        public void EmailCheckAcceptsPlainAndInternationalAddressesOnly()
        {
            Assert.True(Utils.IsValidEmail("ann@example.org"));
            // A non-ASCII domain is expected to pass. A missing "@" and an empty string are
            // expected to fail.
            Assert.True(Utils.IsValidEmail("ann@bücher.example"));
            Assert.False(Utils.IsValidEmail("ann.example.org"));
            Assert.False(Utils.IsValidEmail(""));
        }

        [Fact]
        public void GeneratedPasswordHasTheAskedLengthAndCharacters()
        {
            // With both flags false, the test expects exactly 200 characters, all letters.
            string plain = Utils.GeneratePassword(200, false, false);
            Assert.Equal(200, plain.Length);
            Assert.True(plain.All(char.IsLetter));

            // With both flags true, at least one digit and one non-alphanumeric character are
            // expected; a negative length must throw ArgumentException.
            string mixed = Utils.GeneratePassword(400, true, true);
            Assert.Contains(mixed, char.IsDigit);
            Assert.Contains(mixed, c => !char.IsLetterOrDigit(c));

            Assert.Throws<ArgumentException>(() => Utils.GeneratePassword(-1, true, true));
        }

        [Fact]
        public void OnlyOtherHostsThanTheVendorsAreSelfHosted()
        {
            // URI_HOST lives on a shared singleton, so it is saved here and put back in finally
            // even when an assert fails.
            string host = Constants.Instance.URI_HOST;
            try
            {
                // Each vendor host counts as not self-hosted with or without a trailing slash;
                // passing the host as the message shows which one failed.
                foreach (var vendor in new[] { "app.vaultservice.example", "app.vaultservice.example/", "beta.vaultservice.example", "beta.vaultservice.example/" })
                {
                    Constants.Instance.URI_HOST = vendor;
                    Assert.False(Utils.IsSelfHosted(), vendor);
                }
                Constants.Instance.URI_HOST = "localhost/";
                Assert.True(Utils.IsSelfHosted());
            }
            finally
            {
                Constants.Instance.URI_HOST = host;
            }
        }

        [Fact]
        public void RecordTypesParseFromTheServiceReplyAndClonesShareTheirFields()
        {
            // The template is a JSON array carried as a string inside the reply, hence the escaped
            // quotes within the verbatim string's doubled quotes.
            var reply = JObject.Parse(@"{""status"":""success"",""response"":[{""id"":1,""user_id"":null,""organization_id"":1,""shared"":1,
                ""name"":""Login"",""template"":""[{\""index\"":0,\""label\"":\""User\"",\""name\"":\""\"",\""type\"":\""text\""},
                {\""index\"":1,\""label\"":\""Password\"",\""name\"":\""\"",\""type\"":\""password\""}]"",
                ""created_at"":""2026-12-13 10:00:00"",""updated_at"":""2026-12-13 10:00:00"",""deleted_at"":null,""deleted"":0}]}");

            RecordType type = JSONParser.ParseRecordTypes(reply).Single();

            Assert.Equal("Login", type.Name);
            // A null user_id is expected to parse as -1, and shared 1 as true.
            Assert.Equal(-1, type.UserId);
            Assert.True(type.Shared);
            Assert.Equal(new[] { "text", "password" }, type.TypeFields.Select(f => f.Type).ToArray());

            // The clone shares its field objects with the original, so renaming a field on the
            // clone shows on the original. A null deleted_at comes back as "".
            var clone = (RecordType)type.Clone();
            clone.TypeFields[0].Label = "Login name";
            Assert.Equal("Login name", type.TypeFields[0].Label);
            Assert.Equal("", clone.DeletedAt);
        }

        [Fact]
        public void TeamsParseFromTheServiceReplyAndAreTheSameByIdAlone()
        {
            var reply = JObject.Parse(@"{""status"":""success"",""teams"":[{""id"":3,""name"":""Ops"",""userCount"":2,""recordCount"":5,""is_creator"":1,""is_admin"":0}]}");

            ObservableCollection<Team> teams = JSONParser.ParseTeams(reply);

            Team ops = teams.Single();
            // userCount maps to MemberCount, and is_creator 1 and is_admin 0 map to true and
            // false.
            Assert.Equal(2, ops.MemberCount);
            Assert.Equal(5, ops.RecordCount);
            Assert.True(ops.IsCreator);
            Assert.False(ops.IsAdmin);
            // Contains uses Equals: a team with the same Id but another Name matches, while
            // another Id with the same Name doesn't, so equality rests on Id alone.
            Assert.Contains(new Team { Id = 3, Name = "Renamed" }, teams);
            Assert.DoesNotContain(new Team { Id = 4, Name = "Ops" }, teams);
            // A null reply gives an empty collection rather than null or an exception.
            Assert.Empty(JSONParser.ParseTeams(null));
        }

        [Fact]
        public void CacheTextDecryptsOnlyWithItsOwnKey()
        {
            // The second argument acts as the key. Decrypting with the same key restores the text,
            // and a different key throws a CryptographicException.
            string secret = Cryptor.Instance.EncryptText("{\"password\":\"hunter2\"}", "ann@example.org");

            Assert.DoesNotContain("hunter2", secret);
            Assert.Equal("{\"password\":\"hunter2\"}", Cryptor.Instance.DecryptText(secret, "ann@example.org"));
            Assert.ThrowsAny<CryptographicException>(() => Cryptor.Instance.DecryptText(secret, ""));
        }

        [Fact]
        public void TagCopyTurnsMissingTextIntoEmptyText()
        {
            // Copy turns the null Name, and the CreatedDate that was never set, into "".
            RecordTag copy = RecordTag.Copy(new RecordTag { Id = 4, Name = null });

            Assert.Equal(4, copy.Id);
            Assert.Equal("", copy.Name);
            Assert.Equal("", copy.CreatedDate);
        }

        [Fact]
        public void InitialsComeFromTwoWordsOrTheFirstTwoLetters()
        {
            // Surrounding spaces are ignored and two words give both first letters in upper case.
            // One word gives its first two letters, one letter gives one, and blanks give "".
            Assert.Equal("TV", Utils.GetInitials(" team vault "));
            Assert.Equal("VA", Utils.GetInitials("vault"));
            Assert.Equal("V", Utils.GetInitials("v"));
            Assert.Equal("", Utils.GetInitials("   "));
        }
    }
}
