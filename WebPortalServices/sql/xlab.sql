-- The xLab lab system's database: only the tables and columns ApiService reads.

CREATE TABLE xdataserver (xds_name VARCHAR(64) NOT NULL, xds_ip VARCHAR(64), xds_port INT);
CREATE TABLE vrn_counter (next_vrn BIGINT NOT NULL);

INSERT INTO vrn_counter (next_vrn) VALUES (0);

CREATE TABLE ethnic_group (e_idx INT AUTO_INCREMENT PRIMARY KEY, e_code VARCHAR(32));
CREATE TABLE insurance (ins_idx INT AUTO_INCREMENT PRIMARY KEY, ins_code VARCHAR(32), ins_name VARCHAR(128));
CREATE TABLE doctor (doc_idx INT AUTO_INCREMENT PRIMARY KEY, doc_code VARCHAR(32), doc_upin VARCHAR(32), doc_lname VARCHAR(64), doc_fname VARCHAR(64), doc_middlename VARCHAR(64), doc_password VARCHAR(64));
CREATE TABLE users (uid INT AUTO_INCREMENT PRIMARY KEY, ucode VARCHAR(32), UFname VARCHAR(64), ULname VARCHAR(64), ULogin VARCHAR(64), UPassword VARCHAR(64));
