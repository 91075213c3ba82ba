// GET /me/warehouse of the companion API: two pages (0 MAIN, 1 EXPANDED) of 8 x 15 cells.
public class WarehouseView {
    public int pages;
    public WarehouseItem[] items;
}

// x, y and w, h are in cells; durability is the stack count when stackable; lines[0] repeats the
// name and the rest are tooltip lines.
public class WarehouseItem {
    public int page, x, y, w, h, durability;
    public string name;
    public bool stackable, excellent;
    public string[] lines;
}
