-- mixerdatacollection (MySQL / MariaDB): the process samples of the MySQL curve path.
CREATE DATABASE IF NOT EXISTS mixerdatacollection;
USE mixerdatacollection;
CREATE TABLE IF NOT EXISTS t_mfg_processdatacollection(
	ID bigint NOT NULL AUTO_INCREMENT PRIMARY KEY,
	WorkOrderNo varchar(50) NULL,
	Batch int NULL,
	ProcessType int NULL,
	AttributeID varchar(50) NULL,
	AttributeValue varchar(50) NULL,
	CreateTime datetime NULL);
