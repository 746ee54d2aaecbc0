/*
 * Invoice record stored as JSON. AddPaymentWindow lists the bills with a BalanceDue above zero;
 * after a linked payment it raises PaidAmount and sets BalanceDue to GrandTotal minus PaidAmount.
 */
using System;
using System.Collections.Generic;

namespace Bill_Book_Auto_Calculate;

public class BillData
{
    public decimal SubTotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Discount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal BalanceDue { get; set; }
    public decimal GstRate { get; set; }
    public string BillNumber { get; set; } = "";
    public DateTime BillDate { get; set; } = DateTime.Now;
    public BusinessData Business { get; set; } = new BusinessData();
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string CustomerAddress { get; set; } = "";
    public List<BillItem> Items { get; set; } = [];
}
