-- JalnoVel schema: the tables and stored procedures that the console, the client library and the
-- services call. Run by the console's first-run dialog (MySqlDataSource.ConfigureDatabase) on a
-- new database, or by hand: mariadb jalnovel < Database.sql

CREATE TABLE `applicationdomain` (
  `idApplicationDomain` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NOT NULL UNIQUE,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `messagetype` (
  `idMessageType` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `idApplicationDomain` INT NOT NULL,
  `Name` VARCHAR(255) NOT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `publisher` (
  `idPublisher` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Identity` VARCHAR(255) NOT NULL UNIQUE,
  `Secret` VARCHAR(255) NOT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `subscriber` (
  `idSubscriber` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Identity` VARCHAR(255) NOT NULL UNIQUE,
  `Secret` VARCHAR(255) NOT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `task` (
  `idTask` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `AssemblyName` VARCHAR(255) NOT NULL,
  `ClassName` VARCHAR(255) NOT NULL,
  `AssemblyVersion` VARCHAR(64) NOT NULL,
  `TaskProperties` JSON NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `listener` (
  `idListener` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `idTask` INT NOT NULL,
  `idMessageType` INT NOT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `publication` (
  `idPublication` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `idPublisher` INT NULL,
  `idTask` INT NULL,
  `idMessageType` INT NOT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

CREATE TABLE `subscription` (
  `idSubscription` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `idSubscriber` INT NULL,
  `idTask` INT NULL,
  `idMessageType` INT NOT NULL,
  `ConditionExpression` JSON NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6)
);

-- One row per recipient (subscription) of a published message, until it is taken.
CREATE TABLE `message` (
  `UniqueID` VARCHAR(36) NOT NULL PRIMARY KEY,
  `idMessage` VARCHAR(36) NOT NULL,
  `idMessageType` INT NOT NULL,
  `idPublisher` INT NULL,
  `Body` LONGTEXT NULL,
  `CustomProperties` LONGTEXT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `idTask` INT NULL,
  `idSubscription` INT NOT NULL
);

CREATE TABLE `orphan` (
  `idOrphan` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `idMessage` VARCHAR(36) NOT NULL,
  `idMessageType` INT NOT NULL,
  `idPublisher` INT NULL,
  `Body` LONGTEXT NULL,
  `CustomProperties` LONGTEXT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `idTask` INT NULL
);

CREATE TABLE `workflowtype` (
  `idWorkflowType` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `Name` VARCHAR(255) NOT NULL,
  `idApplicationDomain` INT NOT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `BusinessLogic` JSON NOT NULL
);

-- One row per pending step of a running workflow branch, until it is taken.
CREATE TABLE `workflow` (
  `UniqueID` VARCHAR(36) NOT NULL PRIMARY KEY,
  `idWorkflow` VARCHAR(36) NOT NULL,
  `idWorkflowType` INT NOT NULL,
  `CustomProperties` LONGTEXT NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `StepID` VARCHAR(255) NULL,
  `Success` TINYINT(1) NOT NULL,
  `Body` LONGTEXT NULL,
  `Orphan` TINYINT(1) NOT NULL DEFAULT 0,
  `Retries` INT NOT NULL DEFAULT 0,
  `SplitID` VARCHAR(255) NOT NULL,
  `Waiting` TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE `history` (
  `idHistory` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `idMessage` VARCHAR(36) NULL,
  `Body` LONGTEXT NULL,
  `CustomProperties` LONGTEXT NULL,
  `Event` JSON NULL,
  `Timestamp` DATETIME(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
  `idMessageType` INT NULL,
  `idWorkflowType` INT NULL,
  `idWorkflow` VARCHAR(36) NULL,
  `SplitID` VARCHAR(255) NULL
);

CREATE TABLE `transformer` (
  `idTransformer` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  `TransformerJson` LONGTEXT NOT NULL
);

DELIMITER $$

-- Administration

CREATE PROCEDURE `Administration_CreateApplicationDomain`(IN ApplicationDomainName VARCHAR(255))
BEGIN
  INSERT INTO `applicationdomain` (`Name`) VALUES (ApplicationDomainName);
END$$

CREATE PROCEDURE `Administration_CreateMessageType`(IN ApplicationDomainName VARCHAR(255), IN MessageTypeName VARCHAR(255))
BEGIN
  DECLARE v_domain INT DEFAULT NULL;
  SELECT ad.`idApplicationDomain` INTO v_domain FROM `applicationdomain` ad WHERE ad.`Name` = ApplicationDomainName;
  IF v_domain IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown application domain';
  END IF;
  INSERT INTO `messagetype` (`idApplicationDomain`, `Name`) VALUES (v_domain, MessageTypeName);
END$$

CREATE PROCEDURE `Administration_CreatePublisher`(IN PublisherIdentity VARCHAR(255), IN PublisherSecret VARCHAR(255))
BEGIN
  INSERT INTO `publisher` (`Identity`, `Secret`) VALUES (PublisherIdentity, PublisherSecret);
END$$

CREATE PROCEDURE `Administration_CreateSubscriber`(IN SubscriberIdentity VARCHAR(255), IN SubscriberSecret VARCHAR(255))
BEGIN
  INSERT INTO `subscriber` (`Identity`, `Secret`) VALUES (SubscriberIdentity, SubscriberSecret);
END$$

CREATE PROCEDURE `Administration_CreateTask`(IN in_AssemblyName VARCHAR(255), IN in_ClassName VARCHAR(255), IN in_AssemblyVersion VARCHAR(64), IN in_TaskProperties JSON)
BEGIN
  INSERT INTO `task` (`AssemblyName`, `ClassName`, `AssemblyVersion`, `TaskProperties`)
  VALUES (in_AssemblyName, in_ClassName, in_AssemblyVersion, in_TaskProperties);
END$$

CREATE PROCEDURE `Administration_CreateListener`(IN TaskID INT, IN MessageTypeID INT)
BEGIN
  INSERT INTO `listener` (`idTask`, `idMessageType`) VALUES (TaskID, MessageTypeID);
END$$

CREATE PROCEDURE `Administration_CreatePublication`(IN PublisherID INT, IN TaskID INT, IN MessageTypeID INT)
BEGIN
  INSERT INTO `publication` (`idPublisher`, `idTask`, `idMessageType`) VALUES (PublisherID, TaskID, MessageTypeID);
END$$

CREATE PROCEDURE `Administration_CreateSubscription`(IN SubscriberID INT, IN TaskID INT, IN MessageTypeID INT, IN ConditionExpression JSON)
BEGIN
  INSERT INTO `subscription` (`idSubscriber`, `idTask`, `idMessageType`, `ConditionExpression`)
  VALUES (SubscriberID, TaskID, MessageTypeID, ConditionExpression);
END$$

CREATE PROCEDURE `Administration_CreateWorkflowType`(IN WorkflowTypeName VARCHAR(255), IN ApplicationDomainName VARCHAR(255), IN BusinessLogic JSON)
BEGIN
  DECLARE v_domain INT DEFAULT NULL;
  SELECT ad.`idApplicationDomain` INTO v_domain FROM `applicationdomain` ad WHERE ad.`Name` = ApplicationDomainName;
  IF v_domain IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown application domain';
  END IF;
  INSERT INTO `workflowtype` (`Name`, `idApplicationDomain`, `BusinessLogic`) VALUES (WorkflowTypeName, v_domain, BusinessLogic);
END$$

CREATE PROCEDURE `Administration_SetOrphans`(IN In_UniqueID VARCHAR(36))
BEGIN
  INSERT INTO `orphan` (`idMessage`, `idMessageType`, `idPublisher`, `Body`, `CustomProperties`, `idTask`)
  SELECT m.`idMessage`, m.`idMessageType`, m.`idPublisher`, m.`Body`, m.`CustomProperties`, m.`idTask`
  FROM `message` m WHERE m.`UniqueID` = In_UniqueID;
  INSERT INTO `history` (`idMessage`, `Body`, `CustomProperties`, `idMessageType`, `Event`)
  SELECT m.`idMessage`, m.`Body`, m.`CustomProperties`, m.`idMessageType`, JSON_OBJECT('Event', 'Orphaned')
  FROM `message` m WHERE m.`UniqueID` = In_UniqueID;
  DELETE FROM `message` WHERE `UniqueID` = In_UniqueID;
END$$

-- Messages

CREATE PROCEDURE `Orchestration_PublishMessage`(IN ApplicationDomainName VARCHAR(255), IN MessageTypeName VARCHAR(255),
  IN PublisherIdentity VARCHAR(255), IN PublisherSecret VARCHAR(255), IN MessageID VARCHAR(36), IN MessageBody LONGTEXT,
  IN CustomProperties LONGTEXT)
BEGIN
  DECLARE v_type INT DEFAULT NULL;
  DECLARE v_publisher INT DEFAULT NULL;
  SELECT mt.`idMessageType` INTO v_type FROM `messagetype` mt
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = mt.`idApplicationDomain`
    WHERE ad.`Name` = ApplicationDomainName AND mt.`Name` = MessageTypeName;
  IF v_type IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown application domain or message type';
  END IF;
  SELECT p.`idPublisher` INTO v_publisher FROM `publisher` p WHERE p.`Identity` = PublisherIdentity AND p.`Secret` = PublisherSecret;
  IF v_publisher IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown publisher identity or wrong secret';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM `publication` pb WHERE pb.`idPublisher` = v_publisher AND pb.`idMessageType` = v_type) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The publisher holds no publication for this message type';
  END IF;
  INSERT INTO `message` (`UniqueID`, `idMessage`, `idMessageType`, `idPublisher`, `Body`, `CustomProperties`, `idTask`, `idSubscription`)
  SELECT UUID(), MessageID, v_type, v_publisher, MessageBody, CustomProperties, s.`idTask`, s.`idSubscription`
  FROM `subscription` s WHERE s.`idMessageType` = v_type;
  IF ROW_COUNT() = 0 THEN
    INSERT INTO `orphan` (`idMessage`, `idMessageType`, `idPublisher`, `Body`, `CustomProperties`)
    VALUES (MessageID, v_type, v_publisher, MessageBody, CustomProperties);
  END IF;
  INSERT INTO `history` (`idMessage`, `Body`, `CustomProperties`, `idMessageType`, `Event`)
  VALUES (MessageID, MessageBody, CustomProperties, v_type, JSON_OBJECT('Event', 'Published', 'Publisher', PublisherIdentity));
END$$

CREATE PROCEDURE `Orchestration_PublishTask`(IN ApplicationDomainName VARCHAR(255), IN MessageTypeName VARCHAR(255),
  IN TaskID INT, IN MessageID VARCHAR(36), IN MessageBody LONGTEXT, IN CustomProperties LONGTEXT)
BEGIN
  DECLARE v_type INT DEFAULT NULL;
  SELECT mt.`idMessageType` INTO v_type FROM `messagetype` mt
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = mt.`idApplicationDomain`
    WHERE ad.`Name` = ApplicationDomainName AND mt.`Name` = MessageTypeName;
  IF v_type IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown application domain or message type';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM `publication` pb WHERE pb.`idTask` = TaskID AND pb.`idMessageType` = v_type) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The task holds no publication for this message type';
  END IF;
  INSERT INTO `message` (`UniqueID`, `idMessage`, `idMessageType`, `idPublisher`, `Body`, `CustomProperties`, `idTask`, `idSubscription`)
  SELECT UUID(), MessageID, v_type, NULL, MessageBody, CustomProperties, s.`idTask`, s.`idSubscription`
  FROM `subscription` s WHERE s.`idMessageType` = v_type;
  IF ROW_COUNT() = 0 THEN
    INSERT INTO `orphan` (`idMessage`, `idMessageType`, `Body`, `CustomProperties`)
    VALUES (MessageID, v_type, MessageBody, CustomProperties);
  END IF;
  INSERT INTO `history` (`idMessage`, `Body`, `CustomProperties`, `idMessageType`, `Event`)
  VALUES (MessageID, MessageBody, CustomProperties, v_type, JSON_OBJECT('Event', 'Published', 'TaskID', TaskID));
END$$

CREATE PROCEDURE `Orchestration_PullMessage`(IN ApplicationDomainName VARCHAR(255), IN MessageTypeName VARCHAR(255),
  IN SubscriberIdentity VARCHAR(255), IN SubscriberSecret VARCHAR(255))
BEGIN
  DECLARE v_subscriber INT DEFAULT NULL;
  SELECT sb.`idSubscriber` INTO v_subscriber FROM `subscriber` sb WHERE sb.`Identity` = SubscriberIdentity AND sb.`Secret` = SubscriberSecret;
  IF v_subscriber IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown subscriber identity or wrong secret';
  END IF;
  SELECT m.`idMessage`, m.`idMessageType`, m.`idPublisher`, m.`Body`, m.`CustomProperties`, m.`Timestamp`, m.`UniqueID`, s.`ConditionExpression`
  FROM `message` m
    JOIN `subscription` s ON s.`idSubscription` = m.`idSubscription`
    JOIN `messagetype` mt ON mt.`idMessageType` = m.`idMessageType`
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = mt.`idApplicationDomain`
  WHERE s.`idSubscriber` = v_subscriber AND mt.`Name` = MessageTypeName AND ad.`Name` = ApplicationDomainName
  ORDER BY m.`Timestamp`;
END$$

CREATE PROCEDURE `Orchestration_PullTasks`(IN ApplicationDomainName VARCHAR(255))
BEGIN
  SELECT m.`idMessage`, m.`idMessageType`, m.`idPublisher`, m.`Body`, m.`CustomProperties`, m.`UniqueID`, s.`idTask`,
    mt.`Name` AS `MessageTypeName`, t.`AssemblyName`, t.`TaskProperties`, s.`ConditionExpression`, t.`ClassName`, t.`AssemblyVersion`
  FROM `message` m
    JOIN `subscription` s ON s.`idSubscription` = m.`idSubscription`
    JOIN `task` t ON t.`idTask` = s.`idTask`
    JOIN `messagetype` mt ON mt.`idMessageType` = m.`idMessageType`
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = mt.`idApplicationDomain`
  WHERE ad.`Name` = ApplicationDomainName
  ORDER BY m.`Timestamp`;
END$$

CREATE PROCEDURE `Orchestration_ConfirmPullMessage`(IN in_UniqueID VARCHAR(36), IN MessageID VARCHAR(36), IN MessageBody LONGTEXT,
  IN MessageTypeID INT, IN SubscriberIdentity VARCHAR(255))
BEGIN
  INSERT INTO `history` (`idMessage`, `Body`, `CustomProperties`, `idMessageType`, `Event`)
  SELECT MessageID, MessageBody, m.`CustomProperties`, MessageTypeID, JSON_OBJECT('Event', 'Pulled', 'Subscriber', SubscriberIdentity)
  FROM `message` m WHERE m.`UniqueID` = in_UniqueID;
  DELETE FROM `message` WHERE `UniqueID` = in_UniqueID;
END$$

CREATE PROCEDURE `Orchestration_FailMessage`(IN TaskID INT, IN MessageID VARCHAR(36), IN MessageBody LONGTEXT,
  IN MessageTypeID INT, IN CustomProperties LONGTEXT)
BEGIN
  INSERT INTO `orphan` (`idMessage`, `idMessageType`, `Body`, `CustomProperties`, `idTask`)
  VALUES (MessageID, MessageTypeID, MessageBody, CustomProperties, TaskID);
  INSERT INTO `history` (`idMessage`, `Body`, `CustomProperties`, `idMessageType`, `Event`)
  VALUES (MessageID, MessageBody, CustomProperties, MessageTypeID, JSON_OBJECT('Event', 'Failed', 'TaskID', TaskID));
END$$

CREATE PROCEDURE `Orchestration_PullActiveListener`(IN ApplicationDomainName VARCHAR(255))
BEGIN
  SELECT l.`idListener`, l.`idMessageType`, l.`idTask`, mt.`Name` AS `MessageTypeName`, t.`AssemblyName`, t.`TaskProperties`,
    t.`ClassName`, t.`AssemblyVersion`
  FROM `listener` l
    JOIN `task` t ON t.`idTask` = l.`idTask`
    JOIN `messagetype` mt ON mt.`idMessageType` = l.`idMessageType`
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = mt.`idApplicationDomain`
  WHERE ad.`Name` = ApplicationDomainName;
END$$

-- Workflows

CREATE PROCEDURE `Orchestration_PublishWorkflow`(IN ApplicationDomainName VARCHAR(255), IN WorkflowTypeName VARCHAR(255),
  IN PublisherIdentity VARCHAR(255), IN PublisherSecret VARCHAR(255), IN WorkflowID VARCHAR(36), IN MessageBody LONGTEXT,
  IN CustomProperties LONGTEXT, IN StepID VARCHAR(255), IN Success TINYINT)
BEGIN
  DECLARE v_type INT DEFAULT NULL;
  SELECT wt.`idWorkflowType` INTO v_type FROM `workflowtype` wt
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = wt.`idApplicationDomain`
    WHERE ad.`Name` = ApplicationDomainName AND wt.`Name` = WorkflowTypeName;
  IF v_type IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown application domain or workflow type';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM `publisher` p WHERE p.`Identity` = PublisherIdentity AND p.`Secret` = PublisherSecret) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown publisher identity or wrong secret';
  END IF;
  INSERT INTO `workflow` (`UniqueID`, `idWorkflow`, `idWorkflowType`, `CustomProperties`, `StepID`, `Success`, `Body`, `Orphan`, `Retries`, `SplitID`)
  VALUES (UUID(), WorkflowID, v_type, CustomProperties, StepID, Success, MessageBody, 0, 0, '1');
  INSERT INTO `history` (`idWorkflow`, `idWorkflowType`, `SplitID`, `Body`, `CustomProperties`, `Event`)
  VALUES (WorkflowID, v_type, '1', MessageBody, CustomProperties, JSON_OBJECT('StepID', StepID, 'Success', CAST(Success AS CHAR)));
END$$

CREATE PROCEDURE `Orchestration_PullWorkflows`(IN ApplicationDomainName VARCHAR(255))
BEGIN
  SELECT w.`idWorkflow`, w.`UniqueID`, w.`idWorkflowType`, w.`CustomProperties`, w.`Timestamp`, w.`StepID`, w.`Success`, w.`Body`,
    w.`Retries`, wt.`BusinessLogic`, wt.`Name` AS `WorkflowTypeName`, w.`SplitID`
  FROM `workflow` w
    JOIN `workflowtype` wt ON wt.`idWorkflowType` = w.`idWorkflowType`
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = wt.`idApplicationDomain`
  WHERE ad.`Name` = ApplicationDomainName AND w.`Orphan` = 0 AND w.`Waiting` = 0
  ORDER BY w.`Timestamp`;
END$$

CREATE PROCEDURE `Orchestration_PullWaitingWorkflows`(IN ApplicationDomainName VARCHAR(255))
BEGIN
  SELECT w.`idWorkflow`, w.`UniqueID`, w.`idWorkflowType`, w.`CustomProperties`, w.`Timestamp`, w.`StepID`, w.`Success`, w.`Body`,
    w.`Retries`, wt.`BusinessLogic`, wt.`Name` AS `WorkflowTypeName`, w.`SplitID`
  FROM `workflow` w
    JOIN `workflowtype` wt ON wt.`idWorkflowType` = w.`idWorkflowType`
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = wt.`idApplicationDomain`
  WHERE ad.`Name` = ApplicationDomainName AND w.`Orphan` = 0 AND w.`Waiting` = 1
  ORDER BY w.`Timestamp`;
END$$

CREATE PROCEDURE `Orchestration_ConfirmPullWorkflow`(IN in_UniqueID VARCHAR(36))
BEGIN
  DELETE FROM `workflow` WHERE `UniqueID` = in_UniqueID;
END$$

-- Records the step in history and, unless the workflow is completed, queues the branch's next row.
-- A successful row whose step names an IncommingTaskID waits for that incoming task.
CREATE PROCEDURE `Orchestration_PublishWorkflowStep`(IN ApplicationDomainName VARCHAR(255), IN WorkflowTypeName VARCHAR(255),
  IN WorkflowID VARCHAR(36), IN MessageBody LONGTEXT, IN CustomProperties LONGTEXT, IN StepID VARCHAR(255), IN Success TINYINT,
  IN WorkflowCompleted TINYINT, IN Orphan TINYINT, IN Retries INT, IN RunStepID VARCHAR(255), IN In_SplitID VARCHAR(255))
BEGIN
  DECLARE v_type INT DEFAULT NULL;
  DECLARE v_logic LONGTEXT DEFAULT NULL;
  DECLARE v_step VARCHAR(255) DEFAULT NULL;
  DECLARE v_waiting TINYINT DEFAULT 0;
  DECLARE v_index INT DEFAULT 0;
  SELECT wt.`idWorkflowType`, wt.`BusinessLogic` INTO v_type, v_logic FROM `workflowtype` wt
    JOIN `applicationdomain` ad ON ad.`idApplicationDomain` = wt.`idApplicationDomain`
    WHERE ad.`Name` = ApplicationDomainName AND wt.`Name` = WorkflowTypeName;
  IF v_type IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown application domain or workflow type';
  END IF;
  INSERT INTO `history` (`idWorkflow`, `idWorkflowType`, `SplitID`, `Body`, `CustomProperties`, `Event`)
  VALUES (WorkflowID, v_type, In_SplitID, MessageBody, CustomProperties,
    JSON_OBJECT('StepID', RunStepID, 'Success', CAST(Success AS CHAR), 'WorkflowCompleted', WorkflowCompleted, 'Orphan', Orphan, 'Retries', Retries));
  IF WorkflowCompleted = 0 THEN
    IF Success = 1 AND StepID IS NOT NULL THEN
      SET v_step = '$.Start';
      WHILE v_step IS NOT NULL DO
        IF LOWER(JSON_UNQUOTE(JSON_EXTRACT(v_logic, CONCAT(v_step, '.Identifier')))) = LOWER(StepID)
          AND IFNULL(JSON_EXTRACT(v_logic, CONCAT(v_step, '.IncommingTaskID')), 0) > 0 THEN
          SET v_waiting = 1;
        END IF;
        IF v_index < IFNULL(JSON_LENGTH(v_logic, '$.Tasks'), 0) THEN
          SET v_step = CONCAT('$.Tasks[', v_index, ']');
          SET v_index = v_index + 1;
        ELSE
          SET v_step = NULL;
        END IF;
      END WHILE;
    END IF;
    INSERT INTO `workflow` (`UniqueID`, `idWorkflow`, `idWorkflowType`, `CustomProperties`, `StepID`, `Success`, `Body`, `Orphan`, `Retries`, `SplitID`, `Waiting`)
    VALUES (UUID(), WorkflowID, v_type, CustomProperties, StepID, Success, MessageBody, Orphan, Retries, In_SplitID, v_waiting);
  END IF;
END$$

CREATE PROCEDURE `Orchestration_RestartWaitingWorkflow`(IN WorkflowID VARCHAR(36), IN MessageBody LONGTEXT, IN In_SplitID VARCHAR(255))
BEGIN
  UPDATE `workflow` w SET w.`Waiting` = 0, w.`Body` = MessageBody
  WHERE w.`idWorkflow` = WorkflowID AND w.`SplitID` = In_SplitID AND w.`Waiting` = 1;
END$$

CREATE PROCEDURE `Orcestration_RestartWorkflow`(IN PublisherIdentity VARCHAR(255), IN PublisherSecret VARCHAR(255),
  IN WorkflowID VARCHAR(36), IN MessageBody LONGTEXT, IN In_SplitID VARCHAR(255))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM `publisher` p WHERE p.`Identity` = PublisherIdentity AND p.`Secret` = PublisherSecret) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown publisher identity or wrong secret';
  END IF;
  UPDATE `workflow` w SET w.`Orphan` = 0, w.`Retries` = 0, w.`Body` = MessageBody
  WHERE w.`idWorkflow` = WorkflowID AND w.`SplitID` = In_SplitID AND w.`Orphan` = 1;
END$$

CREATE PROCEDURE `Orchestration_RestartWorkflows`(IN PublisherIdentity VARCHAR(255), IN PublisherSecret VARCHAR(255),
  IN In_CustomPropertyName VARCHAR(255), IN MessageBody LONGTEXT, IN In_CustomPropertyValue VARCHAR(255))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM `publisher` p WHERE p.`Identity` = PublisherIdentity AND p.`Secret` = PublisherSecret) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Unknown publisher identity or wrong secret';
  END IF;
  UPDATE `workflow` w SET w.`Orphan` = 0, w.`Retries` = 0, w.`Body` = MessageBody
  WHERE w.`Orphan` = 1
    AND JSON_UNQUOTE(JSON_EXTRACT(w.`CustomProperties`, CONCAT('$."', In_CustomPropertyName, '"'))) = In_CustomPropertyValue;
END$$

DELIMITER ;
