-- A small sample company: three monthly periods, two customers, two suppliers, their documents and GL formats.
insert into bcconfigurations (amountpoint, hcurrencycode, defaultarname, defaultapname, creditlimitflag) values (2, 'THB', 0, 0, 0);
insert into bcperiod (periodno, startdate, stopdate) values (1, '2026-01-01', '2026-01-31');
insert into bcperiod (periodno, startdate, stopdate) values (2, '2026-02-01', '2026-02-28');
insert into bcperiod (periodno, startdate, stopdate) values (3, '2026-03-01', '2026-03-31');

insert into bcar (code, name1, accountcode, activestatus, debtlimit1) values ('AR01', 'Siam Trading', '1130-01', 1, 5000);
insert into bcar (code, name1, accountcode, activestatus, debtlimit1) values ('AR02', 'Chiang Mai Foods', '1130-02', 1, 0);
insert into bcarinvoice (docno, docdate, arcode, netdebtamount, billbalance, exchangerate, billtype, glformat, taxtype, taxno, taxrate, taxamount) values ('IV2601-001', '2026-01-12', 'AR01', 1200, 1200, 1, 1, 'SI', 1, 'T2601-001', 7, 78.5);
insert into bcarinvoice (docno, docdate, arcode, netdebtamount, billbalance, exchangerate, billtype) values ('IV2602-001', '2026-02-03', 'AR02', 800, 800, 1, 1);
insert into bccreditnote (docno, docdate, arcode, netdebtamount, billbalance, exchangerate) values ('CN2602-001', '2026-02-10', 'AR01', 100, 100, 1);
insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1, invexchangerate) values ('RC2602-001', '2026-02-15', 'AR01', 'IV2601-001', 0, 700, 700, 1);
insert into bcchqin (chqnumber, arcode, receivedate, amount) values ('CHQ-001', 'AR01', '2026-02-15', 700);

insert into bcap (code, name1, accountcode, activestatus) values ('AP01', 'Bangkok Steel', '2110-01', 1);
insert into bcap (code, name1, accountcode, activestatus) values ('AP02', 'Korat Packaging', '2110-02', 1);
insert into bcapinvoice (docno, docdate, apcode, netdebtamount, billbalance, exchangerate, billtype, glformat, taxamount) values ('PI2601-001', '2026-01-08', 'AP01', 2140, 2140, 1, 1, 'PI', 140);
insert into bcpaymentsub (docno, docdate, apcode, invoiceno, billtype, payamount, invexchangerate) values ('PV2602-001', '2026-02-20', 'AP01', 'PI2601-001', 0, 1500, 1);
insert into bcapinvoice (docno, docdate, apcode, netdebtamount, billbalance, exchangerate, billtype, glformat) values ('PI2603-001', '2026-03-02', 'AP02', 650, 650, 1, 1, 'PS');

-- GL: bank book, item account groups, one format per document kind (format lines: condition, debit 0 / credit 1)
insert into bcbankbook (bookno, accountcode) values ('KBANK-001', '1120');
insert into bcitem (code, accgroupcode) values ('STEEL', 'GOODS');
insert into bcitem (code, accgroupcode) values ('FREIGHT', 'SERVICE');
insert into bcitem (code, accgroupcode) values ('RICE', 'SALES');
insert into bcitemaccgroup (code, itemaccount) values ('GOODS', '1140'), ('SERVICE', '5200'), ('SALES', '4100');
insert into bcglformat (code, glbookcode, gldescription) values ('DP', 'PV', 'Deposit to &AP_NAME&'), ('PI', 'PJ', 'Purchase &AP_CODE& &BILLDESC&'),
    ('PS', 'PJ', 'Service &AP_CODE&'), ('PV', 'PV', 'Payment to &AP_NAME&'), ('RD', 'RV', 'Deposit from &AR_NAME&'),
    ('AD', 'RV', 'Advance from &AR_NAME&'), ('SI', 'SV', 'Sale to &AR_NAME&'), ('RC', 'RV', 'Receipt from &AR_NAME&');
insert into bcglformatsub (code, linenumber, accountcode, isdebit, condition) values
    ('DP', 1, '1150', 0, 1), ('DP', 2, '1160', 0, 2), ('DP', 3, '1110', 1, 5),
    ('PI', 1, '', 0, 15), ('PI', 2, '1160', 0, 2), ('PI', 3, '', 1, 10),
    ('PS', 1, '', 0, 2), ('PS', 2, '', 1, 11),
    ('PV', 1, '', 0, 2), ('PV', 2, '', 1, 9),
    ('RD', 1, '1110', 0, 4), ('RD', 2, '2180', 1, 1), ('RD', 3, '2150', 1, 2),
    ('AD', 1, '1110', 0, 4), ('AD', 2, '2185', 1, 1),
    ('SI', 1, '', 0, 11), ('SI', 2, '', 1, 18), ('SI', 3, '2150', 1, 2),
    ('RC', 1, '', 1, 2), ('RC', 2, '1115', 0, 7);
insert into bcapinvoicesub (docno, itemcode, amount, netamount, homeamount) values ('PI2601-001', 'STEEL', 2000, 2000, 2000);
insert into bcapinvoicesub (docno, itemcode, amount, netamount, homeamount) values ('PI2603-001', 'FREIGHT', 650, 650, 650);
insert into bcapdeposit (docno, docdate, apcode, glformat, beforetaxamount, taxamount, sumcashamount) values ('DP2601-001', '2026-01-04', 'AP01', 'DP', 500, 35, 535);
insert into bcpayment (docno, docdate, apcode, glformat, sumhomeamount1, sumbankamount) values ('PV2602-001', '2026-02-20', 'AP01', 'PV', 1500, 1500);
insert into bcpaymoney (docno, refno, paymenttype, savefrom, payamount, apcode) values ('PV2602-001', 'KBANK-001', 3, 2, 1500, 'AP01');
insert into bcardeposit (docno, docdate, arcode, glformat, beforetaxamount, taxamount, sumcashamount) values ('DE2601-001', '2026-01-20', 'AR02', 'RD', 300, 21, 321);
insert into bcardepositspecial (docno, docdate, arcode, glformat, netamount, beforetaxamount, sumcashamount) values ('AV2601-001', '2026-01-25', 'AR01', 'AD', 1000, 1000, 1000);
insert into bcarinvoicesub (docno, itemcode, amount, netamount, homeamount, exchangerate) values ('IV2601-001', 'RICE', 1200, 1200, 1200, 1);
insert into bcreceipt1 (docno, docdate, arcode, glformat, sumhomeamount1, sumchqamount) values ('RC2602-001', '2026-02-15', 'AR01', 'RC', 700, 700);
