/*
 * Three routes for a news account: sign-up from setup or settings, or member.
 */
namespace AlnoTec
{
    internal enum NewsAccountRoute
    {
        SetupSignup,
        SettingsSignup,
        Member
    }
}
