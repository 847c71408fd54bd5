-- A client's database of the web portal: only the tables and columns ApiService uses.

CREATE TABLE param (module_name VARCHAR(64) NOT NULL, name VARCHAR(64) NOT NULL, value VARCHAR(255));

INSERT INTO param (module_name, name, value) VALUES
  ('units_weight', 'kg', 'Kilograms'),
  ('units_weight', 'lb', 'Pounds');

CREATE TABLE wpds_tokens (id INT AUTO_INCREMENT PRIMARY KEY, token VARCHAR(255) NOT NULL);
CREATE TABLE visit (Idx INT AUTO_INCREMENT PRIMARY KEY, Visitid VARCHAR(32), Patientid INT, Patient_mrn VARCHAR(32), BillingCode INT);
CREATE TABLE visit_insurance (Idx INT AUTO_INCREMENT PRIMARY KEY, visit INT, pinsid INT, sinsid INT, relationship VARCHAR(32));
CREATE TABLE sample (Idx INT AUTO_INCREMENT PRIMARY KEY, Sampleid VARCHAR(32), Patient_id INT, patient_mrn VARCHAR(32), Visit_id INT, visit_rn VARCHAR(32), Ordering_provider INT, Orderedby INT, Collectedby INT);
CREATE TABLE sample_medication (Idx INT AUTO_INCREMENT PRIMARY KEY, sample INT, med_idx INT, hrs INT, name VARCHAR(128));
CREATE TABLE sample_order (Idx INT AUTO_INCREMENT PRIMARY KEY, sample INT, test_idx INT, icd_idx INT, orderedby INT);
CREATE TABLE test (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(32));
CREATE TABLE icd (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(32));
CREATE TABLE billing_type (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(32), `desc` VARCHAR(128));
CREATE TABLE insurance_company (Idx INT AUTO_INCREMENT PRIMARY KEY, CarrierCode VARCHAR(32), name VARCHAR(128));
CREATE TABLE medication (Idx INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(128));
CREATE TABLE physician (id INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(32), upin VARCHAR(32), lastName VARCHAR(64), firstName VARCHAR(64), middleName VARCHAR(64), enabled BOOL);
CREATE TABLE users (id INT AUTO_INCREMENT PRIMARY KEY, enabled BOOL, code VARCHAR(32), lastName VARCHAR(64), firstName VARCHAR(64), username VARCHAR(64), password VARCHAR(255), homePage VARCHAR(128), acl INT);
CREATE TABLE race (idx INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(32));
CREATE TABLE relationship (idx INT AUTO_INCREMENT PRIMARY KEY, Code VARCHAR(32));
