/*
 * Checks the openCheckout action: each message gets its own reply by id, accepted links reach the
 * browser, and refused ones get the failure reply and open nothing.
 */
using System.Linq;
using Xunit;

namespace CalleRix
{
    public class CheckoutTests
    {
        static string Checkout(int id, string url)
        {
            return "{\"id\":\"" + id + "\",\"action\":\"openCheckout\",\"url\":\"" + url + "\"}";
        }

        [Fact]
        public void OpenCheckoutOpensTheCheckoutHostsInTheBrowser()
        {
            var links = new[] { "https://pages.razorpay.com/pl_diary", "https://razorpay.com/payment-link/diary", "https://rzp.io/l/diary-premium" };
            using (var diary = new Diary())
            {
                for (int id = 0; id < links.Length; id++)
                {
                    Assert.Equal(Diary.Reply(id.ToString(), "{\"opened\":true}"), diary.Ask(Checkout(id, links[id])));
                }
                // Opened is sorted so the check ignores the order the browser lines arrived in;
                // the links array is already in that order.
                Assert.Equal(links, diary.Opened().OrderBy(link => link));
            }
        }

        [Fact]
        public void OpenCheckoutRefusesOtherAddresses()
        {
            // Refused in turn for plain http, a non-default port, user info before the host, and a
            // host outside the checkout list.
            var links = new[] { "http://rzp.io/l/x", "https://rzp.io:8443/l/x", "https://user@rzp.io/l/x", "https://example.com/pay" };
            using (var diary = new Diary())
            {
                for (int id = 0; id < links.Length; id++)
                {
                    Assert.Equal(Diary.Failed(id.ToString()), diary.Ask(Checkout(id, links[id])));
                }
                Assert.Empty(diary.Opened());
            }
        }
    }
}
