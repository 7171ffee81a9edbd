-- The store database that CommonMPCls reads and writes (T-SQL for SQL Server).
-- Values arrive as quoted strings; columns that can be given '' are character data.

CREATE TABLE MST_COMPANY
(
    COMPANY_ID               VARCHAR(20)   NOT NULL PRIMARY KEY,
    VAL_DECIM_LIMIT          INT,
    BASE_CURRENCY_ID         VARCHAR(10),
    DEF_DT_FORMAT            VARCHAR(1),
    GMT_OFFSET_MIN           INT
);

CREATE TABLE STR_STORE
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    STORE_ID                 VARCHAR(20)   NOT NULL,
    STORE_NM                 VARCHAR(100),
    INACTIVE_IND             VARCHAR(1),
    GS_CAT                   VARCHAR(1),
    GOODS_APPL               VARCHAR(1),
    SERVICE_APPL             VARCHAR(1),
    EXCLUDE_PURCH            VARCHAR(1),
    OPEN_ITEM_APPL           VARCHAR(1),
    EXPIRY_DT_APPL           VARCHAR(1),
    STOCK_IND                SMALLINT,
    MONTH_END_ZERO           VARCHAR(1),
    RATE_CALC_METHOD         SMALLINT,
    OPEN_STOCK_DT            DATETIME,
    C1_IND                   VARCHAR(1),
    PRIMARY KEY (COMPANY_ID, STORE_ID)
);

CREATE TABLE STR_TRN
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    STR_TRN_UID              VARCHAR(60)   NOT NULL,
    STORE_ID                 VARCHAR(20),
    RECPT_ISSUE_IND          VARCHAR(1),
    STR_TRN_SNO              INT,
    DISP_SRNO                INT,
    STR_TRN_DT               DATETIME,
    STR_TRN_TY_ID            VARCHAR(10),
    BASE_TRN_CAT_ID          VARCHAR(10),
    BASE_STR_TRN_TY_ID       VARCHAR(10),
    STATUS                   SMALLINT,
    NARRATION                VARCHAR(500),
    SUB_AC_TY_IND            VARCHAR(10),
    SUB_AC_CD                VARCHAR(20),
    SUB_AC_NM                VARCHAR(100),
    TSDT                     DATETIME,
    STOCK_POST_DT            DATETIME,
    STOCK_POST_TM            VARCHAR(6),
    CURRENCY_ID              VARCHAR(10),
    CONV_RATE                NUMERIC(18,6),
    TRN_GS_CAT               VARCHAR(1),
    CREATE_FROM_IND          VARCHAR(2),
    UNIT_ID                  VARCHAR(20),
    HLCC                     VARCHAR(1),
    BACKDTTRN                VARCHAR(1),
    LNKSEQNO                 VARCHAR(2),
    SRC_REF_TRN_TYPE         VARCHAR(10),
    SRC_REF_TRN_UID          VARCHAR(60),
    TRANSFER_TYPE            VARCHAR(2),
    TRANSFER_STORE_ID        VARCHAR(20),
    TRANSFER_RECPT_ISSUE_IND VARCHAR(1),
    TRANSFER_STR_TRN_SNO     INT,
    TRANSFER_STR_TRN_UID     VARCHAR(60),
    LNK_TYPE                 VARCHAR(2),
    LNK_TRN_TY_ID            VARCHAR(10),
    LNK_STORE_ID             VARCHAR(20),
    LNK_RECPT_ISSUE_IND      VARCHAR(1),
    LNK_STR_TRN_SNO          INT,
    LNK_STR_TRN_UID          VARCHAR(60),
    C_BY                     VARCHAR(30),
    C_DT                     DATETIME,
    UPDATE_BY                VARCHAR(30),
    UPDATE_DT                DATETIME,
    PRIMARY KEY (STR_TRN_UID)
);

CREATE TABLE STR_TRN_PROD
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    STR_PROD_UID             VARCHAR(70)   NOT NULL,
    STR_TRN_UID              VARCHAR(60)   NOT NULL,
    STORE_ID                 VARCHAR(20),
    RECPT_ISSUE_IND          VARCHAR(1),
    STR_TRN_SNO              INT,
    PROD_SNO                 INT,
    PROD_ID                  VARCHAR(30),
    UOM_ID                   VARCHAR(10),
    UOM_ID_BASE              VARCHAR(10),
    UOM_CONV_FACTOR_BASE     NUMERIC(18,6),
    RECPT_ISSUE_QTY          NUMERIC(18,4),
    LAND_RATE_BASE           NUMERIC(28,10),
    LAND_VAL_BASE            NUMERIC(18,4),
    TQ                       NUMERIC(18,4),
    TLRB                     NUMERIC(18,4),
    DN_STR_TRN_DT            DATETIME,
    DN_STATUS                SMALLINT,
    DN_SUB_AC_TY_IND         VARCHAR(10),
    DN_SUB_AC_CD             VARCHAR(20),
    DN_STR_TRN_TY_ID         VARCHAR(10),
    DSTR_TRN_SNO             INT,
    DN_STOCK_POST_DT         DATETIME,
    DN_STOCK_POST_TM         VARCHAR(6),
    STATUS_IND               SMALLINT,
    TRN_GS_CAT               VARCHAR(1),
    DE_IND                   VARCHAR(1),
    DISP_SRNO                INT,
    CREATE_FROM_IND          VARCHAR(2),
    BASE_STR_TRN_TY_ID       VARCHAR(10),
    LNKSEQNO                 VARCHAR(2),
    COST_ID                  VARCHAR(20),
    MR_TRN_UID               VARCHAR(60),
    MR_PROD_UID              VARCHAR(70),
    TRANSFER_TYPE            VARCHAR(2),
    TRANSFER_STORE_ID        VARCHAR(20),
    TRANSFER_RECPT_ISSUE_IND VARCHAR(1),
    TRANSFER_STR_TRN_SNO     INT,
    TRANSFER_STR_TRN_UID     VARCHAR(60),
    TRANSFER_STR_PROD_UID    VARCHAR(70),
    TRANSFER_PROD_SNO        INT,
    LNK_TYPE                 VARCHAR(2),
    LNK_STR_TRN_UID          VARCHAR(60),
    LNK_STR_PROD_UID         VARCHAR(70),
    LNK_STORE_ID             VARCHAR(20),
    LNK_RECPT_ISSUE_IND      VARCHAR(1),
    LNK_STR_TRN_SNO          INT,
    PRIMARY KEY (STR_PROD_UID)
);

-- STR_TRN and STR_TRN_PROD rows as they stood before each edit, under a CHANGE_SNO
SELECT 0 AS CHANGE_SNO, A.* INTO AASTRT0047 FROM STR_TRN A WHERE 1 = 0;
ALTER TABLE AASTRT0047 ADD PRIMARY KEY (STR_TRN_UID, CHANGE_SNO);
SELECT 0 AS CHANGE_SNO, B.* INTO AASTRT0049 FROM STR_TRN_PROD B WHERE 1 = 0;
ALTER TABLE AASTRT0049 ADD PRIMARY KEY (STR_PROD_UID, CHANGE_SNO);

CREATE TABLE STR_TRN_SNO
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    STORE_ID                 VARCHAR(20)   NOT NULL,
    RECPT_ISSUE_IND          VARCHAR(1)    NOT NULL,
    TRN_SNO                  INT,
    DISP_SNO                 INT,
    PRIMARY KEY (COMPANY_ID, STORE_ID, RECPT_ISSUE_IND)
);

CREATE TABLE STR_PROD_STOCK
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    STORE_ID                 VARCHAR(20)   NOT NULL,
    PROD_ID                  VARCHAR(30)   NOT NULL,
    STOCK_QTY                NUMERIC(18,4),
    AVG_RATE                 NUMERIC(28,10),
    STOCK_VAL                NUMERIC(18,4),
    UPDATE_BY                VARCHAR(30),
    UPDATE_DT                DATETIME,
    PRIMARY KEY (COMPANY_ID, STORE_ID, PROD_ID)
);

-- Store month closing: stock is closed up to E_DT
CREATE TABLE AASTRM0011
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    STORE_ID                 VARCHAR(20)   NOT NULL,
    E_DT                     DATETIME      NOT NULL,
    PRIMARY KEY (COMPANY_ID, STORE_ID, E_DT)
);

-- Material requests; STATUS and STATUS_IND: 1 open, 2 partly issued, 3 fully issued
CREATE TABLE STR_MR
(
    MR_TRN_UID               VARCHAR(60)   NOT NULL PRIMARY KEY,
    STATUS                   SMALLINT
);

CREATE TABLE STR_MR_PROD
(
    MR_PROD_UID              VARCHAR(70)   NOT NULL PRIMARY KEY,
    MR_TRN_UID               VARCHAR(60)   NOT NULL,
    REQ_QTY                  NUMERIC(18,4),
    ISSUE_QTY                NUMERIC(18,4),
    STATUS_IND               SMALLINT
);

CREATE TABLE STR_PHY_RECON
(
    STR_PHY_UID              VARCHAR(60)   NOT NULL PRIMARY KEY,
    STATUS_IND               SMALLINT,
    ISS_STR_TRN_UID          VARCHAR(60),
    RET_STR_TRN_UID          VARCHAR(60)
);

CREATE TABLE PO_TAX
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    TAX_ID                   VARCHAR(10)   NOT NULL,
    COMPUTE_SEQ_NO           INT,
    INCL_IN_PRICE            SMALLINT,
    TAX_PER                  NUMERIC(9,4),
    T_IND                    VARCHAR(10),
    DISC_IND                 SMALLINT,
    PRIMARY KEY (COMPANY_ID, TAX_ID)
);

CREATE TABLE PO_TAX_TARGET
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    TAX_ID                   VARCHAR(10)   NOT NULL,
    TARGET_TAX_ID            VARCHAR(10)   NOT NULL,
    PRIMARY KEY (COMPANY_ID, TAX_ID, TARGET_TAX_ID)
);

-- Tax codes: a code with child codes (PARENT_TAX_CC_ID) stands for its children
CREATE TABLE AAGL0M0002
(
    COMPANY_ID               VARCHAR(20)   NOT NULL,
    TAX_CC_ID                INT           NOT NULL,
    TAX_PER                  NUMERIC(9,4),
    PARENT_TAX_CC_ID         INT,
    TAX_COMP_IND             VARCHAR(10),
    INCL_IN_PRICE            SMALLINT,
    PRIMARY KEY (COMPANY_ID, TAX_CC_ID)
);
GO

-- One row of the store's settings
CREATE FUNCTION STR_FN_STOREINFO_A (@COMPANY_ID VARCHAR(20), @STORE_ID VARCHAR(20))
RETURNS TABLE
AS
RETURN
(
    SELECT S.STORE_ID, S.STORE_NM, S.INACTIVE_IND, S.GS_CAT AS GSCAT, S.GOODS_APPL AS GOODSAPPL,
           S.SERVICE_APPL AS SERVICEAPPL, S.EXCLUDE_PURCH AS EXCLUDEPURCH, S.OPEN_ITEM_APPL AS OPENITEMAPPL,
           S.EXPIRY_DT_APPL AS EXPIRYDTAPPL, S.STOCK_IND AS STOCKIND, S.MONTH_END_ZERO AS MONTHENDZERO,
           S.RATE_CALC_METHOD AS RATECALCMETHOD,
           (SELECT MAX(T.STOCK_POST_DT) FROM STR_TRN T
             WHERE T.COMPANY_ID = S.COMPANY_ID AND T.STORE_ID = S.STORE_ID AND T.STATUS = 5) AS LASTSTOCKPOSTDT,
           (SELECT MAX(M.E_DT) FROM AASTRM0011 M
             WHERE M.COMPANY_ID = S.COMPANY_ID AND M.STORE_ID = S.STORE_ID) AS MONTH_CLOSED_UPTO_DT,
           S.OPEN_STOCK_DT AS OPENSTOCKDT
      FROM STR_STORE S
     WHERE S.COMPANY_ID = @COMPANY_ID AND S.STORE_ID = @STORE_ID
)
GO

-- A product's balance in each store of the company as of a posting point (@DT yyyymmdd, @TM slot):
-- C* the stored balance, S* the stored balance less what the lines posted after the point put in.
-- @MODE and the two empty arguments that the caller passes are not used.
CREATE FUNCTION STR_FN_DTSTOCKINFO_B (@COMPANY_ID VARCHAR(20), @DT VARCHAR(8), @TM VARCHAR(6), @MODE VARCHAR(1),
                                      @OPT1 VARCHAR(20), @OPT2 VARCHAR(20), @PROD_ID VARCHAR(30))
RETURNS TABLE
AS
RETURN
(
    SELECT S.STORE_ID, S.PROD_ID, '' AS PROD_NM1, '' AS PROD_NM2, S.UPDATE_BY AS LST_UPD_BY, S.UPDATE_DT AS LST_UPD_DT,
           S.STOCK_QTY AS CQTY, S.AVG_RATE AS CAVGRATE, S.STOCK_VAL AS CVAL,
           S.STOCK_QTY - ISNULL(L.LQTY, 0) AS SQTY, S.STOCK_VAL - ISNULL(L.LVAL, 0) AS SVAL,
           CASE WHEN S.STOCK_QTY - ISNULL(L.LQTY, 0) > 0
                THEN (S.STOCK_VAL - ISNULL(L.LVAL, 0)) / (S.STOCK_QTY - ISNULL(L.LQTY, 0))
                ELSE S.AVG_RATE END AS SAVGRATE,
           ISNULL(L.PTRNCNT, 0) AS PTRNCNT
      FROM STR_PROD_STOCK S
      LEFT JOIN (SELECT P.STORE_ID,
                        SUM(P.LATER * P.DIR * P.RECPT_ISSUE_QTY * P.UOM_CONV_FACTOR_BASE) AS LQTY,
                        SUM(P.LATER * P.DIR * ISNULL(P.LAND_VAL_BASE, 0)) AS LVAL,
                        SUM(1 - P.LATER) AS PTRNCNT
                   FROM (SELECT STORE_ID, RECPT_ISSUE_QTY, UOM_CONV_FACTOR_BASE, LAND_VAL_BASE,
                                CASE WHEN RECPT_ISSUE_IND = 'I' THEN -1
                                     WHEN RECPT_ISSUE_IND IN ('Q', 'O')
                                       OR (RECPT_ISSUE_IND = 'R' AND ISNULL(TRANSFER_STR_TRN_UID, '') <> '') THEN 1
                                     ELSE 0 END AS DIR,
                                CASE WHEN DN_STOCK_POST_DT > @DT
                                       OR (DN_STOCK_POST_DT = @DT AND DN_STOCK_POST_TM > @TM) THEN 1 ELSE 0 END AS LATER
                           FROM STR_TRN_PROD
                          WHERE COMPANY_ID = @COMPANY_ID AND PROD_ID = @PROD_ID AND STATUS_IND = 5) P
                  GROUP BY P.STORE_ID) L ON L.STORE_ID = S.STORE_ID
     WHERE S.COMPANY_ID = @COMPANY_ID AND S.PROD_ID = @PROD_ID
)
GO

-- FIFO receipt layers (L1 and O receipt lines, I3 lines) posted before the point, oldest first, in base
-- units. USEDQTY is what the issues posted before the point took from each layer, oldest layer first;
-- VAL is the value of the layer's unused part.
CREATE FUNCTION STR_FN_DTFIFORATEREC_B (@COMPANY_ID VARCHAR(20), @DT VARCHAR(8), @TM VARCHAR(6),
                                        @STORE_ID VARCHAR(20), @PROD_ID VARCHAR(30))
RETURNS TABLE
AS
RETURN
(
    SELECT TOP 2147483647 R.STORE_ID, R.PROD_ID, R.STR_TRN_UID, R.STR_PROD_UID, R.STR_TRN_SNO, R.RECPT_ISSUE_IND,
           R.BASE_STR_TRN_TY_ID, R.PROD_SNO, CONVERT(VARCHAR, R.DN_STOCK_POST_DT, 111) AS STOCK_POST_DT,
           R.DN_STOCK_POST_TM AS STOCK_POST_TM, R.QTY, R.LAND_RATE_BASE AS RATE,
           CASE WHEN R.QTY = 0 THEN 0 ELSE ISNULL(R.LAND_VAL_BASE, 0) * (R.QTY - R.USEDQTY) / R.QTY END AS VAL,
           R.USEDQTY
      FROM (SELECT L.*,
                   CASE WHEN I.IQTY <= L.CUMQTY - L.QTY THEN 0
                        WHEN I.IQTY >= L.CUMQTY THEN L.QTY
                        ELSE I.IQTY - L.CUMQTY + L.QTY END AS USEDQTY
              FROM (SELECT P.*, P.RECPT_ISSUE_QTY * P.UOM_CONV_FACTOR_BASE AS QTY,
                           SUM(P.RECPT_ISSUE_QTY * P.UOM_CONV_FACTOR_BASE)
                             OVER (ORDER BY P.DN_STOCK_POST_DT, P.DN_STOCK_POST_TM, P.LNKSEQNO, P.PROD_SNO
                                   ROWS UNBOUNDED PRECEDING) AS CUMQTY
                      FROM STR_TRN_PROD P
                     WHERE P.COMPANY_ID = @COMPANY_ID AND P.STORE_ID = @STORE_ID AND P.PROD_ID = @PROD_ID
                       AND P.STATUS_IND = 5
                       AND ((P.BASE_STR_TRN_TY_ID IN ('L1', 'O') AND P.RECPT_ISSUE_IND IN ('Q', 'O'))
                         OR (P.BASE_STR_TRN_TY_ID = 'I3' AND P.RECPT_ISSUE_IND = 'I'))
                       AND (P.DN_STOCK_POST_DT < @DT OR (P.DN_STOCK_POST_DT = @DT AND P.DN_STOCK_POST_TM < @TM))) L
             CROSS JOIN (SELECT ISNULL(SUM(RECPT_ISSUE_QTY * UOM_CONV_FACTOR_BASE), 0) AS IQTY
                           FROM STR_TRN_PROD
                          WHERE COMPANY_ID = @COMPANY_ID AND STORE_ID = @STORE_ID AND PROD_ID = @PROD_ID
                            AND STATUS_IND = 5 AND RECPT_ISSUE_IND = 'I'
                            AND (DN_STOCK_POST_DT < @DT OR (DN_STOCK_POST_DT = @DT AND DN_STOCK_POST_TM < @TM))) I) R
     ORDER BY R.DN_STOCK_POST_DT, R.DN_STOCK_POST_TM, R.LNKSEQNO, R.PROD_SNO
)
GO

-- Status of a material-request line from its requested and issued quantities
CREATE FUNCTION PO_FN_GET_TRNITEM_STATUS_UPDATE_A (@MR_PROD_UID VARCHAR(70), @TRN_TYPE VARCHAR(10))
RETURNS SMALLINT
AS
BEGIN
    RETURN (SELECT CASE WHEN ISNULL(ISSUE_QTY, 0) <= 0 THEN 1 WHEN ISSUE_QTY < REQ_QTY THEN 2 ELSE 3 END
              FROM STR_MR_PROD WHERE MR_PROD_UID = @MR_PROD_UID)
END
GO

-- Status of a material request from its lines
CREATE FUNCTION PO_FN_GET_TRN_STATUS_UPDATE_A (@MR_TRN_UID VARCHAR(60), @TRN_TYPE VARCHAR(10))
RETURNS SMALLINT
AS
BEGIN
    RETURN (SELECT CASE WHEN SUM(ISNULL(ISSUE_QTY, 0)) <= 0 THEN 1
                        WHEN SUM(CASE WHEN ISNULL(ISSUE_QTY, 0) < REQ_QTY THEN 1 ELSE 0 END) > 0 THEN 2 ELSE 3 END
              FROM STR_MR_PROD WHERE MR_TRN_UID = @MR_TRN_UID)
END
GO

-- Before an edit: archives the transaction and its transfer documents (the rows whose TRANSFER_STR_TRN_UID
-- is it) under the next CHANGE_SNO, then deletes their lines and the transfer documents' headers, which the
-- save inserts again under the same uids. @retval 5 on success, 0 with @retstr when there is no such transaction.
CREATE PROCEDURE DBO.STR_PROC_COPY_PREV_TRN
    @astrtrnuid VARCHAR(30),
    @changesno SMALLINT OUTPUT,
    @retval TINYINT OUTPUT,
    @retstr VARCHAR(300) OUTPUT
AS
BEGIN
    SET @retval = (SELECT CASE WHEN COUNT(*) > 0 THEN 5 ELSE 0 END FROM STR_TRN WHERE STR_TRN_UID = @astrtrnuid);
    SET @retstr = (SELECT CASE WHEN @retval = 5 THEN '' ELSE 'Transaction not found' END);
    SET @changesno = (SELECT ISNULL(MAX(CHANGE_SNO), 0) + 1 FROM AASTRT0047 WHERE STR_TRN_UID = @astrtrnuid);
    INSERT INTO AASTRT0047 SELECT @changesno, A.* FROM STR_TRN A
     WHERE A.STR_TRN_UID = @astrtrnuid OR A.TRANSFER_STR_TRN_UID = @astrtrnuid;
    INSERT INTO AASTRT0049 SELECT @changesno, B.* FROM STR_TRN_PROD B
     WHERE B.STR_TRN_UID = @astrtrnuid OR B.TRANSFER_STR_TRN_UID = @astrtrnuid;
    DELETE FROM STR_TRN_PROD WHERE STR_TRN_UID = @astrtrnuid OR TRANSFER_STR_TRN_UID = @astrtrnuid;
    DELETE FROM STR_TRN WHERE TRANSFER_STR_TRN_UID = @astrtrnuid;
END
GO
