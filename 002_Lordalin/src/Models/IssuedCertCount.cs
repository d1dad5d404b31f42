/*
 * Holds how many certificates a CA issued for one template.
 */
namespace Lordalin.Models
{
    public class IssuedCertCount
    {
        public string CAName { get; set; } = "";
        public string Template { get; set; } = "";
        public int Count { get; set; }
    }
}
