namespace Belnevo.Common;

// Ardışık çerçeveler arasında değişen karoları bulma ve kopyalama.
public static class FrameDiff {
    // Karoda her üçüncü satır ve sütun örneklenir; renk farkı 20'yi aşan en az
    // 3 örnek varsa karo değişmiş sayılır.
    public static bool IsTileChanged(int[] prev, int[] curr, int stride, int x, int y, int rw, int rh) {
        int sampleDiff = 0;
        for (int py = 0; py < rh; py += 3) {
            // No bounds are checked. The tile must lie inside both arrays, with stride counted in
            // ints per row.
            int row = (y + py) * stride + x;
            for (int px = 0; px < rw; px += 3) {
                int i = row + px;
                // Alpha is masked off, so alpha-only changes never count.
                int p = prev[i] & 0xFFFFFF;
                int c = curr[i] & 0xFFFFFF;
                if (p == c) continue;
                int d = Math.Abs((p >> 16 & 255) - (c >> 16 & 255))
                      + Math.Abs((p >> 8 & 255) - (c >> 8 & 255))
                      + Math.Abs((p & 255) - (c & 255));
                // d ranges 0–765. A 64×64 tile has 22×22 = 484 samples, and the loop returns at
                // the third one over 20.
                if (d > 20 && ++sampleDiff >= 3) return true;
            }
        }
        return false;
    }

    // Karoyu güncel çerçeveden önceki çerçeve tamponuna kopyalar.
    public static void CopyTile(int[] prev, int[] curr, int stride, int x, int y, int rw, int rh) {
        for (int py = 0; py < rh; py++) {
            int row = (y + py) * stride + x;
            // Only copied tiles refresh prev, so small drifts in a skipped tile add up until they
            // pass the threshold.
            Array.Copy(curr, row, prev, row, rw);
        }
    }
}
