/*
 * Builds a new document holding one board at the origin and its front, side and top views, laid
 * out 400 mm apart around the given origin.
 */
namespace Zennevio.Core;

/// <summary>文档工厂。</summary>
public static class ProductFactory
{
    public static Product SingleBoard(string name,
        double width, double height, double thickness, double originX, double originY)
    {
        const double gap = 400;
        var front  = originX;
        // The side view sits right of the front view; e.g. originX 0, width 600, thickness 18
        // gives 1018. The top view shares the front view's x and sits below it at originY - 418.
        var side   = originX + width + gap + thickness;
        var top    = originX;
        return new Product
        {
            Name = name,
            Boards = { new Board
            {
                // The board spans width along X, thickness along Y and height along Z.
                Name = name,
                Min = new Vec3(0, 0, 0),
                Max = new Vec3(width, thickness, height),
            }},
            Views =
            {
                new ViewPlacement { Id = "front", Label = ViewAxes.Name(ViewKind.Front), Kind = ViewKind.Front, OriginX = front, OriginY = originY },
                new ViewPlacement { Id = "side",  Label = ViewAxes.Name(ViewKind.Side),  Kind = ViewKind.Side,  OriginX = side,  OriginY = originY },
                new ViewPlacement { Id = "top",   Label = ViewAxes.Name(ViewKind.Top),   Kind = ViewKind.Top,   OriginX = top,   OriginY = originY - gap - thickness },
            },
        };
    }
}
