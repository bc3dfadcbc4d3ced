-- Stored procedures that src/ calls (CALL SP_...). The host runs this file at each start, after the tables,
-- as one command: each procedure is CREATE OR REPLACE, with no DELIMITER lines and no user variables.

-- SP_INVENTORY_ROW: adds the given deltas to one stock line (lot, location, LPN, case) of inv_lot_loc_lpn_case,
-- to its lot in inv_lot and to its owner, SKU and location in inv_sku_loc, creating the rows when missing.
-- A stock line whose quantities all come back to zero is kept (the callers read it after a whole pick and leave
-- zero lines out themselves); its inv_sku_loc row is removed.
CREATE OR REPLACE PROCEDURE SP_INVENTORY_ROW (
    IN P_LOT VARCHAR(64), IN P_KEY_LOT VARCHAR(64), IN P_LOC VARCHAR(64), IN P_LPN_ID VARCHAR(64), IN P_CASE_ID VARCHAR(64),
    IN P_OWNER_ID VARCHAR(64), IN P_SKU_OWNER_ID VARCHAR(64), IN P_SKU_ID VARCHAR(64), IN P_WH_ID VARCHAR(64), IN P_USER_ID VARCHAR(255),
    IN D_INV DECIMAL(18,6), IN D_ALLOCATED DECIMAL(18,6), IN D_PICKED DECIMAL(18,6), IN D_PUTAWAY DECIMAL(18,6), IN D_HOLD DECIMAL(18,6),
    IN P_VOLUME DECIMAL(18,6), IN P_GROSS_WGT DECIMAL(18,6), IN P_NET_WGT DECIMAL(18,6), IN P_UNIT_PRICE DECIMAL(18,6))
BEGIN
    INSERT INTO inv_lot (LOT, OWNER_ID, SKU_ID, INV_QTY, ALLOCATED_QTY, HOLD_QTY, PICKED_QTY, TAKEUP_QTY, VOLUME, GROSS_WGT, NET_WGT, UNIT_PRICE)
    VALUES (P_LOT, P_OWNER_ID, P_SKU_ID, D_INV, D_ALLOCATED, D_HOLD, D_PICKED, 0, IFNULL(P_VOLUME, 0), P_GROSS_WGT, P_NET_WGT, IFNULL(P_UNIT_PRICE, 0))
    ON DUPLICATE KEY UPDATE INV_QTY = INV_QTY + D_INV, ALLOCATED_QTY = ALLOCATED_QTY + D_ALLOCATED,
        PICKED_QTY = PICKED_QTY + D_PICKED, HOLD_QTY = HOLD_QTY + D_HOLD;

    INSERT INTO inv_lot_loc_lpn_case (LOT, KEY_LOT, LOC, LPN_ID, CASE_ID, OWNER_ID, SKU_OWNER_ID, SKU_ID,
        INV_QTY, ALLOCATED_QTY, PICKED_QTY, PUTAWAY_QTY, HOLD_QTY, STOCKUP_QTY, TAKEUP_QTY, BATCH, STATUS, WH_ID,
        CREATED_DATE, UPDATED_BY, UPDATED_DATE)
    VALUES (P_LOT, P_KEY_LOT, P_LOC, P_LPN_ID, P_CASE_ID, P_OWNER_ID, P_SKU_OWNER_ID, P_SKU_ID,
        D_INV, D_ALLOCATED, D_PICKED, D_PUTAWAY, D_HOLD, 0, 0, 0, 'OK', P_WH_ID, NOW(), P_USER_ID, NOW())
    ON DUPLICATE KEY UPDATE INV_QTY = INV_QTY + D_INV, ALLOCATED_QTY = ALLOCATED_QTY + D_ALLOCATED,
        PICKED_QTY = PICKED_QTY + D_PICKED, PUTAWAY_QTY = IFNULL(PUTAWAY_QTY, 0) + D_PUTAWAY, HOLD_QTY = HOLD_QTY + D_HOLD,
        UPDATED_BY = P_USER_ID, UPDATED_DATE = NOW();

    INSERT INTO inv_sku_loc (OWNER_ID, SKU_ID, LOC, LOT, SKU_OWNER_ID, INV_QTY, ALLOCATED_QTY, PICKED_QTY, PUTAWAY_QTY, TAKEUP_QTY)
    VALUES (P_OWNER_ID, P_SKU_ID, P_LOC, P_LOT, P_SKU_OWNER_ID, D_INV, D_ALLOCATED, D_PICKED, D_PUTAWAY, 0)
    ON DUPLICATE KEY UPDATE INV_QTY = IFNULL(INV_QTY, 0) + D_INV, ALLOCATED_QTY = ALLOCATED_QTY + D_ALLOCATED,
        PICKED_QTY = PICKED_QTY + D_PICKED, PUTAWAY_QTY = PUTAWAY_QTY + D_PUTAWAY;

    DELETE FROM inv_sku_loc
     WHERE OWNER_ID = P_OWNER_ID AND SKU_ID = P_SKU_ID AND LOC = P_LOC
       AND IFNULL(INV_QTY, 0) = 0 AND ALLOCATED_QTY = 0 AND PICKED_QTY = 0 AND PUTAWAY_QTY = 0 AND TAKEUP_QTY = 0;
END;

-- SP_INVENTORY_EXECUTE: the stock effect of one operation (src/Common/DBSql.cs GetUpdateInventorySql, filled by
-- InvTransRecord.ExecuteSpInventory). The source is the FROM line, the target the TO line (a TO key left empty
-- takes the FROM one). P_QTY leaves the source, P_TO_QTY reaches the target; a negative quantity undoes the
-- operation. Available = INV - ALLOCATED - PICKED - PUTAWAY - HOLD - TAKEUP.
--   ReceiptReceiving, Received  target INV + qty (a receipt or its cancel)
--   Adj                         source INV + qty (signed difference)
--   Hold                        source HOLD + qty (unhold: negative)
--   Allocate, MoveAllocate, TransferAllocate
--                               source ALLOCATED + qty (stock kept for the order)
--   Pick                        source INV and ALLOCATED - qty; target INV and PICKED + qty
--   Shipping                    target (where the pick put it) INV and PICKED - qty
--   MoveConfirm                 source INV and ALLOCATED - qty; target INV + qty
--   TransferConfirm             source INV and ALLOCATED - qty; target INV + to qty (its owner, SKU and lot)
--   TransferPickConfirm         source INV and PICKED - qty; target INV + to qty
--   Move, Transfer              source INV - qty; target INV + to qty
--   PutawayTask                 source INV - qty; target INV and PUTAWAY + qty (on its way to the target)
--   Putaway                     target PUTAWAY - qty (the putaway done; a cancel gives it back)
-- P_IS_CHECK_INV = 'Y' refuses the operation when the line it draws on holds less than it takes: the source
-- available quantity for the operations on free stock, its allocated quantity as far as its stock holds it for
-- Pick, MoveConfirm and TransferConfirm, its picked quantity for TransferPickConfirm, the target picked quantity
-- for Shipping and the target available quantity for a Putaway cancel.
CREATE OR REPLACE PROCEDURE SP_INVENTORY_EXECUTE (
    IN P_OPERATION_TYPE VARCHAR(64), IN P_IS_CHECK_INV VARCHAR(8), IN P_USER_ID VARCHAR(255), IN P_WH_ID VARCHAR(64),
    IN P_FROM_OWNER_ID VARCHAR(64), IN P_FROM_SKU_ID VARCHAR(64), IN P_FROM_LOT VARCHAR(64), IN P_FROM_KEY_LOT VARCHAR(64),
    IN P_FROM_LOC VARCHAR(64), IN P_FROM_LPN_ID VARCHAR(64), IN P_FROM_CASE_ID VARCHAR(64),
    IN P_TO_OWNER_ID VARCHAR(64), IN P_TO_SKU_ID VARCHAR(64), IN P_TO_LOT VARCHAR(64), IN P_TO_KEY_LOT VARCHAR(64),
    IN P_TO_LOC VARCHAR(64), IN P_TO_LPN_ID VARCHAR(64), IN P_TO_CASE_ID VARCHAR(64),
    IN P_QTY DECIMAL(18,6), IN P_VOLUME DECIMAL(18,6), IN P_GROSS_WGT DECIMAL(18,6), IN P_NET_WGT DECIMAL(18,6),
    IN P_UNIT_PRICE DECIMAL(18,6), IN P_TO_QTY DECIMAL(18,6), IN P_FROM_SKU_OWNER_ID VARCHAR(64), IN P_TO_SKU_OWNER_ID VARCHAR(64))
BEGIN
    DECLARE V_ON_TARGET INT DEFAULT 0;
    DECLARE V_KIND VARCHAR(16) DEFAULT 'AVAILABLE';
    DECLARE V_NEED DECIMAL(18,6) DEFAULT 0;
    DECLARE V_HAVE DECIMAL(18,6) DEFAULT 0;
    DECLARE V_MESSAGE VARCHAR(512);

    IF IFNULL(P_TO_LOT, '') = '' THEN SET P_TO_LOT = P_FROM_LOT; END IF;
    IF IFNULL(P_TO_KEY_LOT, '') = '' THEN SET P_TO_KEY_LOT = P_FROM_KEY_LOT; END IF;
    IF IFNULL(P_TO_OWNER_ID, '') = '' THEN SET P_TO_OWNER_ID = P_FROM_OWNER_ID; END IF;
    IF IFNULL(P_TO_SKU_OWNER_ID, '') = '' THEN SET P_TO_SKU_OWNER_ID = P_FROM_SKU_OWNER_ID; END IF;
    IF IFNULL(P_TO_SKU_ID, '') = '' THEN SET P_TO_SKU_ID = P_FROM_SKU_ID; END IF;
    SET P_TO_QTY = IFNULL(P_TO_QTY, P_QTY);

    IF P_OPERATION_TYPE NOT IN ('ReceiptReceiving', 'Received', 'Adj', 'Hold', 'Allocate', 'MoveAllocate', 'TransferAllocate',
        'Pick', 'Shipping', 'MoveConfirm', 'TransferConfirm', 'TransferPickConfirm', 'Move', 'Transfer', 'PutawayTask', 'Putaway') THEN
        SET V_MESSAGE = CONCAT('SP_INVENTORY_EXECUTE: unknown operation type ', IFNULL(P_OPERATION_TYPE, ''));
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = V_MESSAGE;
    END IF;

    IF P_IS_CHECK_INV = 'Y' THEN
        SET V_NEED = P_QTY;
        IF P_OPERATION_TYPE IN ('ReceiptReceiving', 'Received', 'Adj') THEN
            SET V_NEED = -P_QTY;
        ELSEIF P_OPERATION_TYPE IN ('Pick', 'MoveConfirm', 'TransferConfirm') THEN
            SET V_KIND = 'ALLOCATED';
        ELSEIF P_OPERATION_TYPE = 'TransferPickConfirm' THEN
            SET V_KIND = 'PICKED';
        ELSEIF P_OPERATION_TYPE = 'Shipping' THEN
            SET V_KIND = 'PICKED', V_ON_TARGET = 1;
        ELSEIF P_OPERATION_TYPE = 'Putaway' THEN
            SET V_NEED = -P_QTY, V_ON_TARGET = 1;
        END IF;
        IF P_OPERATION_TYPE IN ('ReceiptReceiving', 'Received') THEN
            SET V_ON_TARGET = 1;
        END IF;

        IF V_NEED > 0 THEN
            SELECT IFNULL(SUM(CASE V_KIND WHEN 'ALLOCATED' THEN LEAST(ALLOCATED_QTY, INV_QTY) WHEN 'PICKED' THEN PICKED_QTY
                       ELSE INV_QTY - ALLOCATED_QTY - PICKED_QTY - IFNULL(PUTAWAY_QTY, 0) - HOLD_QTY - TAKEUP_QTY END), 0)
              INTO V_HAVE
              FROM inv_lot_loc_lpn_case
             WHERE LOT = IF(V_ON_TARGET = 1, P_TO_LOT, P_FROM_LOT) AND LOC = IF(V_ON_TARGET = 1, P_TO_LOC, P_FROM_LOC)
               AND LPN_ID = IF(V_ON_TARGET = 1, P_TO_LPN_ID, P_FROM_LPN_ID) AND CASE_ID = IF(V_ON_TARGET = 1, P_TO_CASE_ID, P_FROM_CASE_ID);
            IF V_HAVE < V_NEED THEN
                SET V_MESSAGE = CONCAT('Inventory short: ', LOWER(V_KIND), ' qty ', CAST(V_HAVE AS DOUBLE),
                    ' < ', CAST(V_NEED AS DOUBLE), ' (', P_OPERATION_TYPE, ' SKU ', IFNULL(P_FROM_SKU_ID, ''),
                    ' LOT ', IF(V_ON_TARGET = 1, P_TO_LOT, P_FROM_LOT), ' LOC ', IF(V_ON_TARGET = 1, P_TO_LOC, P_FROM_LOC),
                    ' LPN ', IF(V_ON_TARGET = 1, P_TO_LPN_ID, P_FROM_LPN_ID), ' CASE ', IF(V_ON_TARGET = 1, P_TO_CASE_ID, P_FROM_CASE_ID), ')');
                SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = V_MESSAGE;
            END IF;
        END IF;
    END IF;

    -- The target first, so a line that is both source and target is never removed half way.
    IF P_OPERATION_TYPE IN ('ReceiptReceiving', 'Received', 'Pick', 'Shipping', 'MoveConfirm', 'TransferConfirm',
        'TransferPickConfirm', 'Move', 'Transfer', 'PutawayTask', 'Putaway') THEN
        CALL SP_INVENTORY_ROW(P_TO_LOT, P_TO_KEY_LOT, P_TO_LOC, P_TO_LPN_ID, P_TO_CASE_ID, P_TO_OWNER_ID, P_TO_SKU_OWNER_ID, P_TO_SKU_ID,
            P_WH_ID, P_USER_ID,
            CASE WHEN P_OPERATION_TYPE IN ('ReceiptReceiving', 'Received', 'Pick', 'PutawayTask') THEN P_QTY
                 WHEN P_OPERATION_TYPE = 'Shipping' THEN -P_QTY
                 WHEN P_OPERATION_TYPE = 'Putaway' THEN 0
                 ELSE P_TO_QTY END,
            0,
            CASE P_OPERATION_TYPE WHEN 'Pick' THEN P_QTY WHEN 'Shipping' THEN -P_QTY ELSE 0 END,
            CASE P_OPERATION_TYPE WHEN 'PutawayTask' THEN P_QTY WHEN 'Putaway' THEN -P_QTY ELSE 0 END,
            0,
            P_VOLUME, P_GROSS_WGT, P_NET_WGT, P_UNIT_PRICE);
    END IF;

    IF P_OPERATION_TYPE IN ('Adj', 'Hold', 'Allocate', 'MoveAllocate', 'TransferAllocate', 'Pick', 'MoveConfirm', 'TransferConfirm',
        'TransferPickConfirm', 'Move', 'Transfer', 'PutawayTask') THEN
        CALL SP_INVENTORY_ROW(P_FROM_LOT, P_FROM_KEY_LOT, P_FROM_LOC, P_FROM_LPN_ID, P_FROM_CASE_ID, P_FROM_OWNER_ID, P_FROM_SKU_OWNER_ID, P_FROM_SKU_ID,
            P_WH_ID, P_USER_ID,
            CASE WHEN P_OPERATION_TYPE = 'Adj' THEN P_QTY
                 WHEN P_OPERATION_TYPE IN ('Hold', 'Allocate', 'MoveAllocate', 'TransferAllocate') THEN 0
                 ELSE -P_QTY END,
            CASE WHEN P_OPERATION_TYPE IN ('Allocate', 'MoveAllocate', 'TransferAllocate') THEN P_QTY
                 WHEN P_OPERATION_TYPE IN ('Pick', 'MoveConfirm', 'TransferConfirm') THEN -P_QTY
                 ELSE 0 END,
            CASE P_OPERATION_TYPE WHEN 'TransferPickConfirm' THEN -P_QTY ELSE 0 END,
            0,
            CASE P_OPERATION_TYPE WHEN 'Hold' THEN P_QTY ELSE 0 END,
            P_VOLUME, P_GROSS_WGT, P_NET_WGT, P_UNIT_PRICE);
    END IF;
END;
