// Stands in for VNEI's VNEI.Logic.Part and VNEI.Logic.Amount: one item of a recipe with how many of it (a range and a chance) and at what quality.
namespace VNEI.Logic
{
    public class Amount
    {
        public int min;
        public int max;
        public float chance;

        public Amount(int min, int max, float chance = 1f)
        {
            this.min = min;
            this.max = max;
            this.chance = chance;
        }

        public Amount(int amount) : this(amount, amount) { }

        public override bool Equals(object obj) => obj is Amount a && a.min == min && a.max == max && a.chance == chance;
        public override int GetHashCode() => (min * 397 ^ max) * 397 ^ chance.GetHashCode();
    }

    public class Part
    {
        public Item item;
        public Amount amount;
        public int quality;

        public Part(Item item, Amount amount, int quality = 1)
        {
            this.item = item;
            this.amount = amount;
            this.quality = quality;
        }
    }
}
