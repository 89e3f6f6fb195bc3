/*
 * Checks the local login paths on LoginScreenScene. These cover which screen a start opens,
 * creating an account, logging in, completing an older meta text that lacks the security question
 * and the name, and resetting a forgotten password with the secret answer. Each test picks its
 * starting state through the meta text it passes to Launch.
 */
using QuadaTec.DocTourist.Backend.DataAccess;
using Xunit;
using static QuadaTec.DocTourist.Tests.TestState;

namespace QuadaTec.DocTourist.Tests
{
    /// <summary>
    /// Start, sign-up, login, an older meta.dtt and the password reset on a local account, from
    /// LoginScreenScene through the stand-in's driver.
    /// </summary>
    public class LocalAccountJobTests
    {
        [Fact]
        public void StartWelcomesOrGoesHomeOrAsksThePassword()
        {
            // With no meta text the welcome dialog appears. With LocalMeta, the trailing True or
            // False chooses between the home page and the password prompt.
            var d = Launch();
            Assert.Equal("Welcome to DocTourist", d.Text("txtTitle"));

            d = Launch(LocalMeta + "True");
            Assert.Equal("CntrlHomePage", d.Activity());
            Assert.Equal("Welcome Dr Who", d.Text("txtName"));

            d = Launch(LocalMeta + "False");
            Assert.Equal("LoginScreenScene", d.Activity());
            Assert.Equal("Login locally", d.Text("txtTitle"));
        }

        [Fact]
        public void LocalAccountIsCreated()
        {
            var d = Launch();
            // btnNgtv leaves the welcome dialog and btnOffline picks a local account.
            d.Tap("btnNgtv");
            d.Tap("btnOffline");
            // Both "short" values are under 8 characters, so this first attempt is refused. Later
            // Submits send only the named fields, and the form keeps the rest.
            d.Submit("DINA", "Dr Who", "U", "doctor", "P", "short", "CP", "short", "SEQU", "My city?", "SEAN", "cairo");
            Assert.Equal("Username and password must be at least 8 characters each", d.Toasts[^1]);
            d.Submit("P", "password1", "CP", "password2");
            Assert.Equal("Passwords don't match", d.Toasts[^1]);
            d.Submit("CP", "password1");
            Assert.Equal("Account created successfully", d.Toasts[^1]);

            // After creation the login prompt follows, and the home page greets the user with the
            // DINA name.
            d.Submit("P", "password1");
            Assert.Equal("Welcome Dr Who", d.Text("txtName"));
        }

        [Fact]
        public void LocalLoginRefusesAWrongPassword()
        {
            var d = Launch(LocalMeta + "False");
            d.Submit("P", "password2");
            Assert.Equal("Wrong password", d.Toasts[^1]);
            Assert.Equal("LoginScreenScene", d.Activity());
            d.Submit("P", "password1");
            Assert.Equal("CntrlHomePage", d.Activity());
        }

        [Fact]
        public void OldMetadataIsAskedTheQuestionAndTheName()
        {
            string dir = null;
            // This meta text has no OFF_QUES, OFF_ANS or OFF_DIS lines, so a correct login goes on
            // to ask for the question, and then for the name.
            var d = Launch(ref dir, "ON_USE:\nOFF_ID:1\nOFF_USE:doctor\nOFF_PASS:password1\nPLTFRM:OFFLINE\nLOGDIN:False");
            d.Submit("P", "password1");
            // "Why" with "x" is refused; "My city?" with "cairo" is accepted.
            d.Submit("SEC_QUES", "Why", "SEC_ANS", "x");
            Assert.Equal("Please enter a valid security question and secret answer", d.Toasts[^1]);
            d.Submit("SEC_QUES", "My city?", "SEC_ANS", "cairo");
            // A one-letter name is refused.
            d.Submit("dina", "D");
            Assert.Equal("Please enter a valid name", d.Toasts[^1]);
            d.Submit("dina", "Dr Who");
            Assert.Equal("Welcome Dr Who", d.Text("txtName"));
            // A question refused later keeps the one that is set.
            Assert.Throws<Exception>(() => Engine.Worker.Connector.AddSecQuesAndAnswer("Why", "x").GetAwaiter().GetResult());

            // A restart on the same directory goes straight home, which proves the question and
            // the name were stored.
            d.Tap("btnLogout");
            d = Launch(ref dir);
            d.Submit("P", "password1");
            Assert.Equal("Welcome Dr Who", d.Text("txtName"));
        }

        [Fact]
        public void ForgottenLocalPasswordIsReset()
        {
            var d = Launch(LocalMeta + "False");
            // btnNutral opens the reset, which shows the stored question.
            d.Tap("btnNutral");
            Assert.Equal("My city?", d.Text("txtMsg"));
            d.Submit("SEAN", "paris", "P", "password2", "CP", "password2");
            Assert.Equal("Invalid secret answer", d.Toasts[^1]);
            d.Submit("SEAN", "cairo", "P", "short", "CP", "short");
            // Only the first sentence is checked, so any text after it may vary.
            Assert.StartsWith("Password should be at least 8 characters.", d.Toasts[^1]);
            d.Submit("P", "password2", "CP", "password2");
            Assert.Equal("Password changed successfully", d.Toasts[^1]);

            // After the reset, btnOffline returns to local login, where only the new password
            // works.
            d.Tap("btnOffline");
            d.Submit("P", "password1");
            Assert.Equal("Wrong password", d.Toasts[^1]);
            d.Submit("P", "password2");
            Assert.Equal("CntrlHomePage", d.Activity());

            // With no OFF_ANS line, the answers "False" and empty must both be refused, so an
            // unset answer never matches.
            d = Launch("ON_USE:\nOFF_ID:1\nOFF_USE:doctor\nOFF_PASS:password1\nPLTFRM:OFFLINE\nLOGDIN:False");
            d.Tap("btnNutral");
            d.Submit("SEAN", "False", "P", "password2", "CP", "password2");
            Assert.Equal("Invalid secret answer", d.Toasts[^1]);
            d.Submit("SEAN", "");
            Assert.Equal("Invalid secret answer", d.Toasts[^1]);
        }
    }
}
