/*
 * Reports how many articles remain and hands out a start and count per claim.
 */
namespace AlnoTec
{
    internal interface IArticleSupply
    {
        int Available { get; }
        bool Claim(int active, int depth, out int start, out int count);
    }
}
