namespace Zennevio.Geometry2
{
    public enum DimSide { Bottom, Top, Left, Right }//对应需圆整的边线标注



    /// <summary>
    /// Which section mark is drawn; each member's own comment names its category and subcategory.
    /// </summary>
    public enum MarkKind
    {
        OpenLine, // 旋转腔开口线(类目:外壳;子类:开口线)
        Cavity,   // 旋转腔符号(类目:内腔;子类:空腔)
        Hole,     // 贯穿孔符号(类目:内腔;子类:孔/F=⊙) + 火焰 U形
        Wall,     // 壁厚实心短线(类目:剖面线;子类:壁厚)
        Note      // 备注折线
    }

}
