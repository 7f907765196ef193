-- BC company database: the tables and columns the library reads and writes (SQL Server T-SQL).

create table bcconfigurations (
    roworder int identity(1,1) primary key,
    costpoint int default 0,
    pricepoint int default 0,
    qtypoint int default 0,
    amountpoint int default 0,
    autopostgl int default 0,
    multicurrency int default 0,
    hcurrencycode nvarchar(25),
    departseparate int default 0,
    projectseparate int default 0,
    allocateseparate int default 0,
    jobseparate int default 0,
    partseparate int default 0,
    sideseparate int default 0,
    branchseparate int default 0,
    isexdescription int default 0,
    inventorymethod int default 0,
    useavgtax int default 0,
    defaultarname int default 0,
    defaultapname int default 0,
    zerotaxrate int default 0,
    excepttax int default 0,
    creditlimitflag int default 0
);

create table bcperiod (
    roworder int identity(1,1) primary key,
    periodno int default 0,
    startdate datetime,
    stopdate datetime
);

create table bcar (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    name1 nvarchar(100),
    name2 nvarchar(100),
    persontype int default 0,
    accountcode nvarchar(25),
    activestatus int default 0,
    debtamount decimal(18,4) default 0,
    debtlimit1 decimal(18,4) default 0,
    debtlimitbal decimal(18,4) default 0,
    chqonhand decimal(18,4) default 0,
    chqreturn decimal(18,4) default 0,
    creditonhand decimal(18,4) default 0,
    earnestamount decimal(18,4) default 0,
    lastcontactdate datetime,
    lastpaydate datetime
);

create table bcap (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    name1 nvarchar(100),
    name2 nvarchar(100),
    persontype int default 0,
    accountcode nvarchar(25),
    activestatus int default 0,
    debtamount decimal(18,4) default 0,
    chqonhand decimal(18,4) default 0,
    chqreturn decimal(18,4) default 0,
    earnestamount decimal(18,4) default 0
);

create table bcarperiodstate (
    roworder int identity(1,1) primary key,
    arcode nvarchar(25) not null,
    periodno int default 0,
    beginamount decimal(18,4) default 0,
    endamount decimal(18,4) default 0,
    debtamount decimal(18,4) default 0,
    debitamount decimal(18,4) default 0,
    cnamount decimal(18,4) default 0,
    receiptamount decimal(18,4) default 0,
    advanceamt decimal(18,4) default 0,
    advanceretamt decimal(18,4) default 0,
    advanceuseamt decimal(18,4) default 0
);

create table bcardebttable (
    roworder int identity(1,1) primary key,
    arcode nvarchar(25) not null,
    periodno int default 0,
    currencycode nvarchar(25),
    debtamount decimal(18,4) default 0,
    chqonhand decimal(18,4) default 0,
    chqreturn decimal(18,4) default 0,
    creditonhand decimal(18,4) default 0
);

create table bcapperiodstate (
    roworder int identity(1,1) primary key,
    apcode nvarchar(25) not null,
    periodno int default 0,
    beginamount decimal(18,4) default 0,
    endamount decimal(18,4) default 0,
    debtamount decimal(18,4) default 0,
    debitamount decimal(18,4) default 0,
    cnamount decimal(18,4) default 0,
    paymentamount decimal(18,4) default 0,
    advanceamt decimal(18,4) default 0,
    advanceretamt decimal(18,4) default 0,
    advanceuseamt decimal(18,4) default 0
);

create table bcapdebttable (
    roworder int identity(1,1) primary key,
    apcode nvarchar(25) not null,
    periodno int default 0,
    currencycode nvarchar(25),
    debtamount decimal(18,4) default 0,
    chqonhand decimal(18,4) default 0,
    chqreturn decimal(18,4) default 0
);

create table bcarinvoice (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    billtype int default 0,
    posstatus int default 0,
    glformat nvarchar(25),
    gltransdata int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    taxtype int default 0,
    taxrate decimal(18,4) default 0,
    taxno nvarchar(25),
    taxamount decimal(18,4) default 0,
    beforetaxamount decimal(18,4) default 0,
    excepttaxamount decimal(18,4) default 0,
    zerotaxamount decimal(18,4) default 0,
    depositinctax int default 0,
    discountamount decimal(18,4) default 0,
    afterdiscount decimal(18,4) default 0,
    sumofitemamount decimal(18,4) default 0,
    sumofdeposit1 decimal(18,4) default 0,
    sumofdeposit2 decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    sumofpincometax decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumcreditamount decimal(18,4) default 0,
    chargeamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    sumcurrentacc decimal(18,4) default 0,
    totaltransport decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0
);

create table bcarinvbalance (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcarotherdebt (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcdebitnote1 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bccreditnote (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    ispos int default 0,
    returnmoney int default 0
);

create table bcreceiptsub1 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    invoiceno nvarchar(25),
    billtype int default 0,
    transstate int default 0,
    payamount decimal(18,4) default 0,
    invexchangerate decimal(18,4) default 0,
    debtlimitreturn decimal(18,4) default 0,
    homeamount1 decimal(18,4) default 0,
    homeamount2 decimal(18,4) default 0,
    exchangeprofit decimal(18,4) default 0,
    refno nvarchar(25),
    invcurrency nvarchar(25),
    reftype int default 0
);

create table bcrecbillitemsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    invoiceno nvarchar(25),
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobcode nvarchar(25),
    partcode nvarchar(25),
    sidecode nvarchar(25),
    branchcode nvarchar(25),
    amount decimal(18,4) default 0
);

create table bcreceiptsub3 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    invoiceno nvarchar(25),
    billtype int default 0,
    transstate int default 0,
    payamount decimal(18,4) default 0,
    invexchangerate decimal(18,4) default 0
);

create table bcrecmultiarsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    invoiceno nvarchar(25),
    billtype int default 0,
    transstate int default 0,
    payamount decimal(18,4) default 0,
    invexchangerate decimal(18,4) default 0
);

create table bcardepositspecial (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    glformat nvarchar(25),
    gltransdata int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    beforetaxamount decimal(18,4) default 0,
    taxamount decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumcreditamount decimal(18,4) default 0,
    chargeamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    sumcurrentacc decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0
);

create table bcreturndepspecial (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcreceipt2 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    totalamount decimal(18,4) default 0,
    billstatus int default 0
);

create table bcreceiptsub2 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    invoiceno nvarchar(25),
    billtype int default 0,
    invbalance decimal(18,4) default 0
);

create table bcpaybill (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    billstatus int default 0
);

create table bcpaybillsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    invoiceno nvarchar(25),
    billtype int default 0,
    paybalance decimal(18,4) default 0
);

create table bccreditcard (
    roworder int identity(1,1) primary key,
    arcode nvarchar(25),
    receivedate datetime,
    amount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bccreditpasssub (
    roworder int identity(1,1) primary key,
    creditroworder int default 0,
    iscancel int default 0,
    transstate int default 0,
    creditamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bccreditcancelsub (
    roworder int identity(1,1) primary key,
    creditroworder int default 0,
    iscancel int default 0,
    transstate int default 0,
    creditamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcchqin (
    roworder int identity(1,1) primary key,
    chqnumber nvarchar(25),
    arcode nvarchar(25),
    receivedate datetime,
    amount decimal(18,4) default 0
);

create table bcchqindepossub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0
);

create table bcchqindepo2sub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0
);

create table bcchqinpasssub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0
);

create table bcchqinretsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0
);

create table bcchqinsalesub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0
);

create table bcchqincancelsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    arcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0,
    cancelstatus int default 0
);

create table bcapinvoice (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    billtype int default 0,
    grirbillstatus int default 0,
    glformat nvarchar(25),
    gltransdata int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    taxtype int default 0,
    taxrate decimal(18,4) default 0,
    taxno nvarchar(25),
    taxamount decimal(18,4) default 0,
    avgtaxrate decimal(18,4) default 0,
    avgtaxamount decimal(18,4) default 0,
    beforetaxamount decimal(18,4) default 0,
    excepttaxamount decimal(18,4) default 0,
    zerotaxamount decimal(18,4) default 0,
    depositinctax int default 0,
    discountamount decimal(18,4) default 0,
    sumofitemamount decimal(18,4) default 0,
    sumofdeposit1 decimal(18,4) default 0,
    sumofdeposit2 decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0,
    pettycashamount decimal(18,4) default 0,
    exchangeprofit decimal(18,4) default 0
);

create table bcapinvbalance (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcapotherdebt (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcdebitnote2 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcstkrefund (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netdebtamount decimal(18,4) default 0,
    billbalance decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    billtype int default 0,
    returnmoney int default 0
);

create table bcpaymentsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    invoiceno nvarchar(25),
    billtype int default 0,
    transstate int default 0,
    payamount decimal(18,4) default 0,
    invexchangerate decimal(18,4) default 0,
    homeamount1 decimal(18,4) default 0,
    homeamount2 decimal(18,4) default 0
);

create table bcpaymentsub2 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    invoiceno nvarchar(25),
    billtype int default 0,
    transstate int default 0,
    payamount decimal(18,4) default 0,
    invexchangerate decimal(18,4) default 0
);

create table bcapdepositspecial (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcapreturndepspecial (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    iscancel int default 0,
    netamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcchqout (
    roworder int identity(1,1) primary key,
    chqnumber nvarchar(25),
    apcode nvarchar(25),
    paymentdate datetime,
    amount decimal(18,4) default 0
);

create table bcchqoutpasssub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0
);

create table bcchqoutcancelsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    apcode nvarchar(25),
    docdate datetime,
    chqamount decimal(18,4) default 0,
    cancelstatus int default 0
);

create table bcchartofaccount (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    name1 nvarchar(100),
    name2 nvarchar(100),
    accountgroup int default 0,
    departseparate int default 0,
    projectseparate int default 0,
    allocateseparate int default 0,
    jobseparate int default 0,
    partseparate int default 0,
    sideseparate int default 0,
    branchseparate int default 0,
    isglaccess int default 0
);

create table bcglformat (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    name nvarchar(100),
    formatgroup int default 0,
    glbookcode nvarchar(25),
    gldescription nvarchar(1500),
    isdefault int default 0
);

create table bcglformatsub (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    linenumber int default 0,
    accountcode nvarchar(25),
    isdebit int default 0,
    condition int default 0
);

create table bctrans (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    bookcode nvarchar(25),
    docdate datetime,
    mydescription nvarchar(1500),
    mydescription1 nvarchar(1500),
    mydescription2 nvarchar(1500),
    mydescription3 nvarchar(1500),
    fcurrency nvarchar(25),
    amount decimal(18,4) default 0,
    famount decimal(18,4) default 0,
    fexchangerate decimal(18,4) default 0,
    source int default 0,
    transtype int default 0,
    createdatetime datetime
);

create table bctranssub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    bookcode nvarchar(25),
    docdate datetime,
    source int default 0,
    linenumber int default 0,
    accountcode nvarchar(25),
    debit decimal(18,4) default 0,
    credit decimal(18,4) default 0,
    fdebit decimal(18,4) default 0,
    fcredit decimal(18,4) default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    partcode nvarchar(25),
    sidecode nvarchar(25),
    jobcode nvarchar(25),
    branchcode nvarchar(25),
    participant nvarchar(25),
    participantname nvarchar(100)
);

create table bcglchq (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    source int default 0
);

create table bcbankbook (
    roworder int identity(1,1) primary key,
    bookno nvarchar(25),
    accountcode nvarchar(25),
    iscancel int default 0
);

create table bcsalebranch (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    accountcode nvarchar(25)
);

create table bcitemaccgroup (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    itemaccount nvarchar(25),
    revenueaccount nvarchar(25),
    costaccount nvarchar(25),
    premiumaccount nvarchar(25),
    advertisingaccount nvarchar(25),
    rewardaccount nvarchar(25),
    brokenaccount nvarchar(25),
    inaccount nvarchar(25),
    outaccount nvarchar(25),
    revenuegroup nvarchar(25)
);

create table bcitem (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    accgroupcode nvarchar(25),
    excepttax int default 0
);

create table bcpaymoney (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    refno nvarchar(25),
    bookcode nvarchar(25),
    docdate datetime,
    paymenttype int default 0,
    isdebit int default 0,
    payamount decimal(18,4) default 0,
    homeamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    savefrom int default 0,
    transtype int default 0,
    apcode nvarchar(25)
);

create table bcrecmoney (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    refno nvarchar(25),
    bookcode nvarchar(25),
    docdate datetime,
    paymenttype int default 0,
    isdebit int default 0,
    payamount decimal(18,4) default 0,
    homeamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    savefrom int default 0,
    transtype int default 0,
    arcode nvarchar(25),
    customercode nvarchar(25),
    customername nvarchar(100),
    currentaccbranch nvarchar(25),
    credittype nvarchar(25),
    departcode nvarchar(25),
    projectcode nvarchar(25)
);

create table bcapinvoicesub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    itemcode nvarchar(25),
    transstate int default 0,
    iscancel int default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    jobcode nvarchar(25),
    partcode nvarchar(25),
    sidecode nvarchar(25),
    branchcode nvarchar(25),
    excepttax int default 0,
    amount decimal(18,4) default 0,
    netamount decimal(18,4) default 0,
    homeamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    sumofcost decimal(18,4) default 0
);

create table bcirsub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    itemcode nvarchar(25),
    transstate int default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    jobcode nvarchar(25),
    partcode nvarchar(25),
    sidecode nvarchar(25),
    branchcode nvarchar(25),
    excepttax int default 0,
    amount decimal(18,4) default 0,
    netamount decimal(18,4) default 0,
    homeamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0
);

create table bcarinvoicesub (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    linenumber int default 0,
    itemcode nvarchar(25),
    transstate int default 0,
    iscancel int default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    jobcode nvarchar(25),
    partcode nvarchar(25),
    sidecode nvarchar(25),
    branchcode nvarchar(25),
    excepttax int default 0,
    amount decimal(18,4) default 0,
    netamount decimal(18,4) default 0,
    homeamount decimal(18,4) default 0,
    exchangerate decimal(18,4) default 0,
    sumofcost decimal(18,4) default 0
);

create table bcapdeposit (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    docdate datetime,
    apcode nvarchar(25),
    glformat nvarchar(25),
    gltransdata int default 0,
    iscancel int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    exchangerate decimal(18,4) default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    mydescription1 nvarchar(1500),
    mydescription2 nvarchar(1500),
    mydescription3 nvarchar(1500),
    beforetaxamount decimal(18,4) default 0,
    taxamount decimal(18,4) default 0,
    avgtaxamount decimal(18,4) default 0,
    netamount decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    sumcurrentacc decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    pettycashamount decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0
);

create table bcpayment (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    docdate datetime,
    apcode nvarchar(25),
    glformat nvarchar(25),
    gltransdata int default 0,
    iscancel int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    exchangerate decimal(18,4) default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    sumhomeamount1 decimal(18,4) default 0,
    taxamount decimal(18,4) default 0,
    avgtaxrate decimal(18,4) default 0,
    avgtaxamount decimal(18,4) default 0,
    netamount decimal(18,4) default 0,
    sumofdeposit2 decimal(18,4) default 0,
    sumofearnest decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    discountamount decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0,
    pettycashamount decimal(18,4) default 0,
    exchangeprofit decimal(18,4) default 0,
    sumcurrentacc decimal(18,4) default 0
);

create table bcwallettype (
    roworder int identity(1,1) primary key,
    code nvarchar(25),
    accountcode nvarchar(25),
    credittype nvarchar(25)
);

create table bcardeposit (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    docdate datetime,
    arcode nvarchar(25),
    glformat nvarchar(25),
    gltransdata int default 0,
    iscancel int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    exchangerate decimal(18,4) default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    beforetaxamount decimal(18,4) default 0,
    taxamount decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumcreditamount decimal(18,4) default 0,
    chargeamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    sumcurrentacc decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0
);

create table bcreceipt1 (
    roworder int identity(1,1) primary key,
    docno nvarchar(25),
    docdate datetime,
    arcode nvarchar(25),
    glformat nvarchar(25),
    gltransdata int default 0,
    iscancel int default 0,
    ispostgl int default 0,
    currencycode nvarchar(25),
    exchangerate decimal(18,4) default 0,
    departcode nvarchar(25),
    projectcode nvarchar(25),
    allocatecode nvarchar(25),
    jobno nvarchar(25),
    mydescription nvarchar(1500),
    sumhomeamount1 decimal(18,4) default 0,
    taxamount decimal(18,4) default 0,
    sumofwtax decimal(18,4) default 0,
    sumofpincometax decimal(18,4) default 0,
    discountamount decimal(18,4) default 0,
    sumcashamount decimal(18,4) default 0,
    sumchqamount decimal(18,4) default 0,
    sumbankamount decimal(18,4) default 0,
    sumcreditamount decimal(18,4) default 0,
    chargeamount decimal(18,4) default 0,
    sumcurrentacc decimal(18,4) default 0,
    excessamount1 decimal(18,4) default 0,
    excessamount2 decimal(18,4) default 0,
    otherincome decimal(18,4) default 0,
    otherexpense decimal(18,4) default 0,
    exchangeprofit decimal(18,4) default 0
);
