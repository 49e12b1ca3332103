/*
 * Builds one work-period report from the tenant database: it loads the period row, then runs a
 * separate aggregate query for each section, all filtered by the same period id. The header
 * totals, calculations and ticket types use only closed, non-cancelled tickets. Products, groups,
 * users, gifts and voids read orders from every non-cancelled ticket, open ones included. The
 * small converters turn nullable query values into numbers or strings before rounding, and each
 * section's row list is returned as a list of objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// POS "Çalışma Periyodu Raporu": gün başlığı + tutar özetleri +
    /// Ödemeler / Hesap Şekilleri / Ürünler / Gruplar / Garsonlar / İkramlar / Silinenler / Fiş Tipleri.
    /// </summary>
    public static class Raporlar
    {
        /// <summary>
        /// Null becomes 0, and conversion uses the invariant culture, so parsing does not depend on
        /// the server locale.
        /// </summary>
        static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null becomes the empty string.
        /// </summary>
        static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Halves round away from zero, so 0.125 gives 0.13 where banker's rounding would give
        /// 0.12.
        /// </summary>
        static double R2(double d) { return Math.Round(d, 2, MidpointRounding.AwayFromZero); }

        public static Dictionary<string, object> WorkPeriod(TenantDb db, long id)
        {
            var wp = db.Get("SELECT * FROM work_periods WHERE id=?", id);
            // An unknown id returns an object carrying an "error" message instead of throwing.
            if (wp == null) return J.Obj("error", "Gün bulunamadı.");

            // IFNULL keeps the sums at 0 when no ticket matches. Cancellation is detected by a
            // substring match on the states text.
            var tix = db.Get(
                "SELECT COUNT(*) AS n, IFNULL(SUM(total),0) AS total, IFNULL(SUM(plain_sum),0) AS plain FROM tickets t " +
                "WHERE t.wp_id=? AND t.is_closed=1 AND t.states NOT LIKE '%Cancelled%'", id);
            // Open tickets are counted whether or not they are cancelled, and their amount is the
            // remaining balance rather than the total.
            var open = db.Get("SELECT COUNT(*) AS n, IFNULL(SUM(remaining),0) AS amount FROM tickets t WHERE t.wp_id=? AND t.is_closed=0", id);
            // Cancelled tickets are counted whether closed or open.
            var canc = db.Get("SELECT COUNT(*) AS n FROM tickets t WHERE t.wp_id=? AND t.states LIKE '%Cancelled%'", id);

            // Payments are not filtered by ticket state and are grouped by payment name, largest
            // amount first.
            var pays = db.All("SELECT name, COUNT(*) AS n, ROUND(SUM(amount),2) AS amount FROM payments WHERE wp_id=? GROUP BY name ORDER BY amount DESC", id);
            var calcs = db.All("SELECT c.name, COUNT(*) AS n, ROUND(SUM(c.calc_amount),2) AS amount FROM calculations c JOIN tickets t ON t.id=c.ticket_id " +
                               "WHERE t.wp_id=? AND t.is_closed=1 AND t.states NOT LIKE '%Cancelled%' GROUP BY c.name", id);
            // Void orders are recognised by the quoted word "Void" in states. Quantity counts
            // every order, but amount counts only calculate_price=1 rows: an order with qty 2 and
            // price 10 that is not priced adds 2 to qty and 0 to amount.
            var prods = db.All("SELECT o.name, o.portion, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id " +
                               "WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states NOT LIKE '%\"Void\"%' GROUP BY o.name, o.portion ORDER BY amount DESC", id);
            var groups = db.All("SELECT o.group_code AS name, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id " +
                                "WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states NOT LIKE '%\"Void\"%' GROUP BY o.group_code ORDER BY amount DESC", id);
            // Tickets are counted distinctly per user. Unlike products and groups, voided orders
            // are not excluded here.
            var users = db.All("SELECT o.user AS name, COUNT(DISTINCT o.ticket_id) AS tickets, ROUND(SUM(CASE WHEN o.calculate_price=1 THEN o.qty*o.price ELSE 0 END),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id " +
                               "WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' GROUP BY o.user ORDER BY amount DESC", id);
            // Gift and void amounts use qty*price regardless of calculate_price, so they show the
            // value given away or removed.
            var gifts = db.All("SELECT o.name, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(o.qty*o.price),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id " +
                               "WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states LIKE '%\"Gift\"%' GROUP BY o.name ORDER BY amount DESC", id);
            var voids = db.All("SELECT o.name, ROUND(SUM(o.qty),3) AS qty, ROUND(SUM(o.qty*o.price),2) AS amount FROM orders o JOIN tickets t ON t.id=o.ticket_id " +
                               "WHERE t.wp_id=? AND t.states NOT LIKE '%Cancelled%' AND o.states LIKE '%\"Void\"%' GROUP BY o.name ORDER BY amount DESC", id);
            // The LEFT JOIN keeps tickets without a type, and those are grouped under an empty
            // name.
            var types = db.All("SELECT IFNULL(tt.name,'') AS name, COUNT(*) AS n, ROUND(SUM(t.total),2) AS amount FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id " +
                               "WHERE t.wp_id=? AND t.is_closed=1 AND t.states NOT LIKE '%Cancelled%' GROUP BY tt.name", id);

            return J.Obj(
                "workPeriod", wp,
                "ticketCount", L(tix["n"]),
                "total", R2(D(tix["total"])),
                "plainSum", R2(D(tix["plain"])),
                "openCount", L(open["n"]),
                "openAmount", R2(D(open["amount"])),
                "cancelledCount", L(canc["n"]),
                "payments", Rows(pays),
                "calculations", Rows(calcs),
                "products", Rows(prods),
                "groups", Rows(groups),
                "users", Rows(users),
                "gifts", Rows(gifts),
                "voids", Rows(voids),
                "ticketTypes", Rows(types),
                "giftTotal", R2(gifts.Sum(x => D(x["amount"]))),
                "voidTotal", R2(voids.Sum(x => D(x["amount"]))));
        }

        static List<object> Rows(IEnumerable<Dictionary<string, object>> r) { return r.Cast<object>().ToList(); }
    }
}
