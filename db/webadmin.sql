-- WebAdmin database (MariaDB) of the eDIS gateway response page: tables, EDIS error codes, procedures.
-- Loaded by start.sh at every start; it keeps the rows already stored.

-- EDIS requests, filled by the request side of the web admin (not in this repository).
CREATE TABLE IF NOT EXISTS EDISRequest (
    EDISRefNo VARCHAR(50) NOT NULL PRIMARY KEY,
    ReqId VARCHAR(50) NOT NULL,
    UserId VARCHAR(50) NOT NULL,
    GroupId VARCHAR(50) NOT NULL
);

CREATE TABLE IF NOT EXISTS EDISResponse (
    RespId INT AUTO_INCREMENT PRIMARY KEY,
    RefNum VARCHAR(50), DpId VARCHAR(20), ClientId VARCHAR(20), ISIN VARCHAR(20), BrokerOrdrNo VARCHAR(50),
    BlkQty INT, TransRefNum VARCHAR(50), RespJson TEXT, Status VARCHAR(20), Channel VARCHAR(20),
    StatusCode VARCHAR(20), Remark VARCHAR(500), EDISRefNo VARCHAR(50), SecDtlsXml TEXT, Depository VARCHAR(10),
    CreatedOn DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- One row per ISIN of a response's secDtls.
CREATE TABLE IF NOT EXISTS EDISRespScrip (
    RespId INT NOT NULL, BrokerOrdrNo VARCHAR(50), ISIN VARCHAR(20), Quantity INT,
    Status VARCHAR(20), StatusCode VARCHAR(50), ConfirmStatus VARCHAR(20)
);

-- Read once at start into Cache["EDISErrorCodes"]; revoke errors are "R" + code.
CREATE TABLE IF NOT EXISTS EDISErrorCode (ErrorCode VARCHAR(20) PRIMARY KEY, ErrorDesc VARCHAR(200) NOT NULL);
INSERT IGNORE INTO EDISErrorCode VALUES
    ('E01', 'Insufficient free balance for the ISIN'),
    ('E02', 'ISIN not held in the demat account'),
    ('R01', 'Revoke failed: no authorised quantity for the ISIN'),
    ('R02', 'Revoke failed: authorised quantity already used');

CREATE TABLE IF NOT EXISTS EDISApprovedQty (
    UserId VARCHAR(50) NOT NULL, ISIN VARCHAR(20) NOT NULL, ApprovedQty INT NOT NULL DEFAULT 0,
    PRIMARY KEY (UserId, ISIN)
);

DELIMITER //

CREATE OR REPLACE PROCEDURE stp_WAGetEDISErrorCodes()
BEGIN
    SELECT ErrorCode, ErrorDesc FROM EDISErrorCode;
END //

-- Stores an authorisation or revoke response (a revoke has no EDIS ref no) and its secDtls rows
-- (<secDtls><row><isin/><quantity/><status/><errorCode/></row>...</secDtls>; status "00" = success).
-- Returns the rows of this response, then the EDIS request of the order.
CREATE OR REPLACE PROCEDURE stp_WAInsertAndUpdateEDISResp(
    p_Action VARCHAR(10), p_RefNum VARCHAR(50), p_DpId VARCHAR(20), p_ClientId VARCHAR(20), p_ISIN VARCHAR(20),
    p_BrokerOrdrNo VARCHAR(50), p_BlkQty INT, p_TransRefNum VARCHAR(50), p_RespJson TEXT, p_Status VARCHAR(20),
    p_Channel VARCHAR(20), p_StatusCode VARCHAR(20), p_Remark VARCHAR(500), p_EDISRefNo VARCHAR(50),
    p_SecDtlsXml TEXT, p_Depository VARCHAR(10))
BEGIN
    DECLARE v_RespId INT;
    DECLARE v_Row INT DEFAULT 1;
    DECLARE v_Path VARCHAR(30);
    DECLARE v_Status VARCHAR(20);
    INSERT INTO EDISResponse (RefNum, DpId, ClientId, ISIN, BrokerOrdrNo, BlkQty, TransRefNum, RespJson, Status,
        Channel, StatusCode, Remark, EDISRefNo, SecDtlsXml, Depository)
    VALUES (p_RefNum, p_DpId, p_ClientId, p_ISIN, p_BrokerOrdrNo, p_BlkQty, p_TransRefNum, p_RespJson, p_Status,
        p_Channel, p_StatusCode, p_Remark, p_EDISRefNo, p_SecDtlsXml, p_Depository);
    SET v_RespId = LAST_INSERT_ID();
    WHILE v_Row <= IFNULL(ExtractValue(p_SecDtlsXml, 'count(/secDtls/row)'), 0) DO
        SET v_Path = CONCAT('/secDtls/row[', v_Row, ']/');
        SET v_Status = ExtractValue(p_SecDtlsXml, CONCAT(v_Path, 'status'));
        INSERT INTO EDISRespScrip VALUES (v_RespId, p_BrokerOrdrNo,
            ExtractValue(p_SecDtlsXml, CONCAT(v_Path, 'isin')),
            ExtractValue(p_SecDtlsXml, CONCAT(v_Path, 'quantity')),
            IF(v_Status = '00', 'Success', 'Failure'),
            IF(v_Status = '00', v_Status, CONCAT(v_Status, '-', ExtractValue(p_SecDtlsXml, CONCAT(v_Path, 'errorCode')))),
            CONCAT(IF(p_EDISRefNo = '', 'CDM-', ''), IF(v_Status = '00', 'Success', 'Failure')));
        SET v_Row = v_Row + 1;
    END WHILE;
    SELECT ISIN, Quantity, Status, StatusCode, ConfirmStatus FROM EDISRespScrip WHERE RespId = v_RespId;
    SELECT UserId, GroupId, ReqId FROM EDISRequest WHERE EDISRefNo = p_BrokerOrdrNo;
END //

-- Adds p_Qty (negative on revoke) to the user's approved quantity of the ISIN.
CREATE OR REPLACE PROCEDURE stp_WAUpdateEDISApprovedQty(p_UserId VARCHAR(50), p_ISIN VARCHAR(20), p_Qty INT)
BEGIN
    INSERT INTO EDISApprovedQty (UserId, ISIN, ApprovedQty) VALUES (p_UserId, p_ISIN, p_Qty)
        ON DUPLICATE KEY UPDATE ApprovedQty = ApprovedQty + p_Qty;
END //

DELIMITER ;
