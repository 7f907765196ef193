-- A small sample company: three monthly periods, two customers, two suppliers and their documents.
insert into bcconfigurations (amountpoint, hcurrencycode, defaultarname, defaultapname, creditlimitflag) values (2, 'THB', 0, 0, 0);
insert into bcperiod (periodno, startdate, stopdate) values (1, '2026-01-01', '2026-01-31');
insert into bcperiod (periodno, startdate, stopdate) values (2, '2026-02-01', '2026-02-28');
insert into bcperiod (periodno, startdate, stopdate) values (3, '2026-03-01', '2026-03-31');

insert into bcar (code, name1, accountcode, activestatus, debtlimit1) values ('AR01', 'Siam Trading', '1130-01', 1, 5000);
insert into bcar (code, name1, accountcode, activestatus, debtlimit1) values ('AR02', 'Chiang Mai Foods', '1130-02', 1, 0);
insert into bcarinvoice (docno, docdate, arcode, netdebtamount, billbalance, exchangerate, billtype) values ('IV2601-001', '2026-01-12', 'AR01', 1200, 1200, 1, 1);
insert into bcarinvoice (docno, docdate, arcode, netdebtamount, billbalance, exchangerate, billtype) values ('IV2602-001', '2026-02-03', 'AR02', 800, 800, 1, 1);
insert into bccreditnote (docno, docdate, arcode, netdebtamount, billbalance, exchangerate) values ('CN2602-001', '2026-02-10', 'AR01', 100, 100, 1);
insert into bcreceiptsub1 (docno, docdate, arcode, invoiceno, billtype, payamount, homeamount1, invexchangerate) values ('RC2602-001', '2026-02-15', 'AR01', 'IV2601-001', 0, 700, 700, 1);
insert into bcchqin (chqnumber, arcode, receivedate, amount) values ('CHQ-001', 'AR01', '2026-02-15', 700);

insert into bcap (code, name1, accountcode, activestatus) values ('AP01', 'Bangkok Steel', '2110-01', 1);
insert into bcap (code, name1, accountcode, activestatus) values ('AP02', 'Korat Packaging', '2110-02', 1);
insert into bcapinvoice (docno, docdate, apcode, netdebtamount, billbalance, exchangerate, billtype) values ('PI2601-001', '2026-01-08', 'AP01', 2000, 2000, 1, 1);
insert into bcpaymentsub (docno, docdate, apcode, invoiceno, billtype, payamount, invexchangerate) values ('PV2602-001', '2026-02-20', 'AP01', 'PI2601-001', 0, 1500, 1);
insert into bcapinvoice (docno, docdate, apcode, netdebtamount, billbalance, exchangerate, billtype) values ('PI2603-001', '2026-03-02', 'AP02', 650, 650, 1, 1);
