/*
 * Opening the policy form on a host with no seeded data is refused with a message naming the
 * feature switch, and no data object loads.
 */
using System.Linq;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    public class RetailCheckTests
    {
        [Fact]
        public void GatedFormIsRefusedWithTheFeatureNamed()
        {
            using var host = new TestHost();
            var view = host.Open("NORTEDOR_LS_RPPOLICY");
            Assert.True(view.IsRefused);
            Assert.Contains("总部零售政策功能开关", view.Messages.Single().Text);
            Assert.Null(view.Model.DataObject);
        }
    }
}
