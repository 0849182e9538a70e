/*
 * Pairs a mandant login with a user login and builds display text from both.
 */
using PocketTime.Model.Database;

namespace PocketTime.UserInterface
{
    public class MandantWithUser
    {
        public MandantLogin Mandant { get; }
        public UserLogin User { get; }
        public MandantWithUser(MandantLogin mandant,  UserLogin user)
        {
            Mandant = mandant;
            User = user;
        }

        /// <summary>
        /// A null mandant or user throws here, while null properties inside them render as empty
        /// text.
        /// </summary>
        public string Heading => $"{Mandant.MandantPin} {Mandant.MandantFirma} - {User.UserKurz}";
        /// <summary>
        /// A null short name gives an empty string.
        /// </summary>
        public string Detail => User.UserKurz ?? "";
    }
}
