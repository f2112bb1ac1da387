/*
 * Plain settable data holder with no behaviour of its own.
 */
namespace pelsaTia.Client.Models
{
    public class SoftInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }//名称
        public decimal Price { get; set; }//价格
        public int Day { get; set; } //天数
    }
}
