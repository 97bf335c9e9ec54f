-- Food_Server database: the tables and columns that the program reads and writes.
-- mysql -uroot -p DBNAME < schema.sql

CREATE TABLE auth (
  code        VARCHAR(5)   NOT NULL,
  codeindex   VARCHAR(2)   NOT NULL,
  name        VARCHAR(50)  NOT NULL,
  password    VARCHAR(100) NOT NULL,
  level       INT          NOT NULL,
  company     VARCHAR(100) NOT NULL DEFAULT '',
  expiredate  DATE         NOT NULL,
  updatecheck VARCHAR(1)   NOT NULL DEFAULT '0',
  PRIMARY KEY (code, codeindex, name)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE company (
  c_index INT          NOT NULL PRIMARY KEY,
  c_name  VARCHAR(100) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE c_team (
  c_index  INT          NOT NULL,
  ct_index INT          NOT NULL,
  ct_name  VARCHAR(100) NOT NULL,
  PRIMARY KEY (c_index, ct_index)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE members (
  no           INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
  code         VARCHAR(5)   NOT NULL,
  c_index      INT          NULL,
  ct_index     INT          NULL,
  membername   VARCHAR(50)  NOT NULL,
  membercard   VARCHAR(20)  NOT NULL,
  card_type    INT          NOT NULL DEFAULT 0,
  enable       VARCHAR(1)   NOT NULL DEFAULT '1',
  lastuseddate DATETIME     NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE authcard (
  membercard     VARCHAR(20) NOT NULL PRIMARY KEY,
  accountbalance INT         NOT NULL DEFAULT 0,
  used           INT         NOT NULL DEFAULT 0,
  lastuseddate   DATETIME    NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE foodsales (
  code           VARCHAR(5)   NOT NULL,
  membercard     VARCHAR(20)  NOT NULL,
  usedtime       DATETIME     NOT NULL,
  mealtype       VARCHAR(10)  NOT NULL,
  c_name         VARCHAR(100) NOT NULL DEFAULT '',
  card_type_name VARCHAR(10)  NOT NULL DEFAULT '',
  saleprice      INT          NOT NULL DEFAULT 0,
  accountbalance INT          NOT NULL DEFAULT 0,
  posno          VARCHAR(10)  NOT NULL DEFAULT '',
  flag           VARCHAR(1)   NOT NULL DEFAULT '1'
) DEFAULT CHARSET=utf8mb4;
