using LorveTor.Business;
using LorveTor.Business.Demispan;
using Xunit;

namespace SpiroConnect.Tests.Foundation
{
    public class DemispanTests
    {
        [Theory]
        [InlineData(Gender.Male, 18, 30f, 4.605f * 30 + 1.308f * 18 + 28.003f)]
        [InlineData(Gender.Female, 40, 30f, 2.9f * 30 + 92)]
        [InlineData(Gender.Unspecified, 70, 30f, 3.3f * 30 + 78.5f)]
        [InlineData(Gender.Male, 40, 0f, 0f)]
        public void HeightFollowsTheAgeBandAndGender(Gender gender, ushort age, float demispan, float expected)
        {
            var height = new DemispanToHeightCalculator().CalculateHeight(
                new DemispanModel { Gender = gender, Age = age, Value = demispan });

            Assert.Equal(expected, height, 3);
        }
    }
}
